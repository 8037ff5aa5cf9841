/*
 * Runs basic arithmetic and Gaussian filtering on images held in CUDA memory, exposed through the
 * BasicIPL interface. For each operation that reaches the GPU, the public method builds a nested
 * Params object and passes it to IPLclass.cudaLibrary.command, then returns dst. That object's
 * constructor takes the CUDA memory object from each image's storage, sets that image's pixel
 * length and CUDA pixel format on it, narrows numeric arguments to float and builds a process
 * descriptor from the first source. Its ExeFunction override later calls the kernel through a
 * fresh CBasic or CCudaFilterSimple instance.
 */
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.Cuda;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;



namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda
{
	/// <summary>
	/// Keeps the IPLclass it was built with in _ipl; the operations below reach the CUDA library
	/// through the static IPLclass.cudaLibrary member.
	/// </summary>
	class BasicClass : BasicIPL
	{
		public BasicClass( IPLclass ipl )
		{
			_ipl = ipl;
		}

		#region IBasic implementation

		#region Invert
		public void Invert( ArtImage src )
		{
		}

		public ArtImage InvertEx( ArtImage src )
		{
			return src.CloneFormat();
		}


		#endregion
		#region Add/Subtract
		public ArtImage Add( ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip )
		{
			return src1;
		}

		public ArtImage Substract( ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip )
		{
			return src1;
		}

		/// <summary>
		/// Same argument order as SubstractWithOffsetAndGain, minus the gain.
		/// </summary>
		public ArtImage SubstractWithOffset( ArtImage src1, ArtImage src2, ArtImage dst, double offset )
		{
			// Goes through the offset-and-gain parameter object with the gain fixed at 1.0, so it
			// runs the same kernel call, fixed flag included, as SubstractWithOffsetAndGain.
			ParamsSubstractWithOffsetAndGain paramsToImageProcessingLibrary = new ParamsSubstractWithOffsetAndGain( src1, src2, dst, offset, 1.0 );

			// The Params object carries everything the kernel needs, so the command call only has
			// to hand it on; the kernel call itself is made in ExeFunction.
			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}


		#endregion
		#region Substract with Offset and Gain
		public ArtImage SubstractWithOffsetAndGain( ArtImage src1, ArtImage src2, ArtImage dst, double offset, double gain )
		{
			ParamsSubstractWithOffsetAndGain paramsToImageProcessingLibrary = new ParamsSubstractWithOffsetAndGain( src1, src2, dst, offset, gain );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}


		/// <summary>
		/// Captures two sources, a destination, an offset and a gain for one
		/// SubstractWithOffsetAndGain kernel call; the parameterless constructor leaves every field
		/// at its default.
		/// </summary>
		public class ParamsSubstractWithOffsetAndGain : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsSubstractWithOffsetAndGain()
			{
			}

			public ParamsSubstractWithOffsetAndGain( ArtImage src1, ArtImage src2, ArtImage dst, double offset, double gain )
			{
				// Every image passed in must use ArtDataStorageCUDAMemory storage; for any other
				// storage the as cast yields null and reading MemObject throws
				// NullReferenceException, before anything is queued.
				ArtDataStorageCUDAMemory artImageStrage = src1.Storage as ArtDataStorageCUDAMemory;
				_srcObject1 = artImageStrage.MemObject;
				// The pixel length and CUDA pixel format are set on the memory object so the
				// kernel sees how each image's pixels are laid out; all three images are handled
				// the same way.
				_srcObject1.PixelLength = src1.PixelLength;
				_srcObject1.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src1.Format );


				artImageStrage = src2.Storage as ArtDataStorageCUDAMemory;
				_srcObject2 = artImageStrage.MemObject;
				_srcObject2.PixelLength = src2.PixelLength;
				_srcObject2.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src2.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				// Narrowing to float rounds to the nearest float, so an offset of 0.1 is not
				// stored exactly, and a double beyond the float range, such as 1e40, becomes
				// infinity.
				_offset = (float)offset;
				_gain = (float)gain;

				// The descriptor comes from src1 only, so the first source's description is what
				// the kernel receives for all three images.
				_processDesc = IPLClass.MakeProcessDescriptor( src1 );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();
				// Passes a fixed true in the argument slot that MultiplyByScalar,
				// LinearOffsetGain, Multiply and Divide fill from OperationClipping, so no caller
				// setting changes it here.
				Lib.SubstractWithOffsetAndGain( _srcObject1, _srcObject2, _dstObject, _offset, _gain, true, _processDesc );				
				return 0;
			}

			private CCudaMemObject	_srcObject1;
			private CCudaMemObject	_srcObject2;
			private CCudaMemObject	_dstObject;
			private float  _offset;
			private float  _gain;
			private ProcessDescriptor		_processDesc;
		}


		#endregion
		#region Weighted Sum
		/// <summary>
		/// weight1 goes with src1 and weight2 with src2; both are narrowed to float before the
		/// kernel sees them.
		/// </summary>
		public ArtImage WeightedSum( ArtImage src1, ArtImage src2, ArtImage dst, double weight1, double weight2 )
		{
			ParamsWeightedSum paramsToImageProcessingLibrary = new ParamsWeightedSum( src1, src2, dst, weight1, weight2 );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}
		

		/// <summary>
		/// Same capture pattern as ParamsSubstractWithOffsetAndGain, with two weights in place of
		/// the offset and gain.
		/// </summary>
		public class ParamsWeightedSum : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsWeightedSum()
			{
			}

			public ParamsWeightedSum( ArtImage src1, ArtImage src2, ArtImage dst, double weight1, double weight2 )
			{
				ArtDataStorageCUDAMemory artImageStrage = src1.Storage as ArtDataStorageCUDAMemory;
				_srcObject1 = artImageStrage.MemObject;
				_srcObject1.PixelLength = src1.PixelLength;
				_srcObject1.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src1.Format );


				artImageStrage = src2.Storage as ArtDataStorageCUDAMemory;
				_srcObject2 = artImageStrage.MemObject;
				_srcObject2.PixelLength = src2.PixelLength;
				_srcObject2.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src2.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				_weight1 = (float)weight1;
				_weight2 = (float)weight2;

				// As in the subtraction path, the kernel's descriptor is taken from the first
				// source.
				_processDesc = IPLClass.MakeProcessDescriptor( src1 );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();
				// Unlike SubstractWithOffsetAndGain, this passes a fixed false in the slot the
				// other wrappers use for clipping.
				Lib.WeightedSum(_srcObject1, _srcObject2, _dstObject, _weight1, _weight2, false, _processDesc);
				return 0;
			}

			private CCudaMemObject	_srcObject1;
			private CCudaMemObject	_srcObject2;
			private CCudaMemObject	_dstObject;
			private float  _weight1;
			private float  _weight2;
			private ProcessDescriptor		_processDesc;
		}
		#endregion
		#endregion

		#region IArithmeticImageProcess Members

		#region AddScalar
		public ArtImage AddScalar( ArtImage src, double scalar, ArtImage dst )
		{
			// The constructor takes (src, dst, scalar) while this method takes (src, scalar, dst);
			// keep the two orders straight when editing either.
			ParamsAddScalar paramsToImageProcessingLibrary = new ParamsAddScalar( src, dst, scalar );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}

		/// <summary>
		/// Holds one source, one destination and the float scalar for a single AddScalar kernel
		/// call.
		/// </summary>
		public class ParamsAddScalar : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsAddScalar()
			{
			}

			public ParamsAddScalar( ArtImage src, ArtImage dst, double scalar)
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				// A scalar such as 0.1 reaches the kernel as the nearest float, not the exact
				// double.
				_scalar = (float)scalar;
				// The descriptor is built from src, not dst.
				_processDesc = IPLClass.MakeProcessDescriptor( src );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();

				// AddScalar always clips, while MultiplyByScalar below clips only when asked.
				Lib.AddScalar( _srcObject, _dstObject, _scalar, true, _processDesc );

				return 0;
			}

			private CCudaMemObject	_srcObject;
			private CCudaMemObject	_dstObject;
			private float _scalar;
			private ProcessDescriptor _processDesc;
		}
		#endregion
		#region MultiplyByScalar
		/// <summary>
		/// Only OperationClipping.Saturate turns clipping on, as in LinearOffsetGain; otherwise the
		/// kernel runs without clipping.
		/// </summary>
		public ArtImage MultiplyByScalar( ArtImage src, double scalar, ArtImage dst, OperationClipping clip )
		{
			// The clip mode is passed through to the parameter object, which turns it into a bool
			// there.
			ParamsMultiplyByScalar paramsToImageProcessingLibrary = new ParamsMultiplyByScalar( src, dst, scalar, clip );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}

		/// <summary>
		/// Same shape as ParamsAddScalar plus a clipping flag taken from the caller.
		/// </summary>
		public class ParamsMultiplyByScalar : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsMultiplyByScalar()
			{
			}

			public ParamsMultiplyByScalar( ArtImage src, ArtImage dst, double scalar, OperationClipping clip )
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				_scalar = (float)scalar;
				// Example: OperationClipping.Saturate gives true, and any other enum value gives
				// false.
				_isClipping = clip == OperationClipping.Saturate;

				_processDesc = IPLClass.MakeProcessDescriptor( src );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();

				// The clipping flag sits just before the descriptor, the same slot where AddScalar
				// passes its fixed true.
				Lib.MultiplyByScalar( _srcObject, _dstObject, _scalar, _isClipping, _processDesc );

				return 0;
			}

			private CCudaMemObject	_srcObject;
			private CCudaMemObject	_dstObject;
			private float  _scalar;
			private bool _isClipping;
			private ProcessDescriptor		_processDesc;
		}
		#endregion
		#region LinearOffsetGain
		/// <summary>
		/// dst = gain * src + offset
		/// </summary>
		public ArtImage LinearOffsetGain( ArtImage src, double gain, double offset, ArtImage dst,
			OperationClipping clip )
		{
			// The public method takes gain before offset and the parameter object keeps that
			// order, so swapping them silently changes the result.
			ParamsLinearOffsetGain paramsToImageProcessingLibrary = new ParamsLinearOffsetGain( src, dst, gain, offset, clip );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}

		public class ParamsLinearOffsetGain : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsLinearOffsetGain()
			{
			}

			public ParamsLinearOffsetGain( ArtImage src, ArtImage dst, double gain, double offset, OperationClipping clip )
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				_gain = (float)gain;
				_offset = (float)offset;

				// Starts false and is set only for Saturate, the same mapping MultiplyByScalar
				// writes as a single comparison.
				_isClipping = false;
				if ( clip == OperationClipping.Saturate )
				{
					_isClipping = true;
				}

				// The descriptor comes from src, so src decides the kernel's layout.
				_processDesc = IPLClass.MakeProcessDescriptor( src );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();

				Lib.LinearOffsetGain( _srcObject, _dstObject, _gain, _offset, _isClipping, _processDesc );

				return 0;
			}

			private CCudaMemObject _srcObject;
			private CCudaMemObject _dstObject;
			private float _gain;
			private float _offset;
			private bool _isClipping;
			private ProcessDescriptor _processDesc;
		}
		#endregion
		#region Multiply
		/// <summary>
		/// multiplier is a full image, not a scalar; src, multiplier and dst each need CUDA memory
		/// storage.
		/// </summary>
		public ArtImage Multiply( ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip )
		{
			ParamsMultiply paramsToImageProcessingLibrary = new ParamsMultiply( src, multiplier, dst, clip );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}

		/// <summary>
		/// Captures two input images and a destination for one Multiply call, plus the clipping
		/// flag derived from OperationClipping.
		/// </summary>
		public class ParamsMultiply : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsMultiply()
			{
			}

			public ParamsMultiply( ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip )
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );


				artImageStrage = multiplier.Storage as ArtDataStorageCUDAMemory;
				_multiplier = artImageStrage.MemObject;
				_multiplier.PixelLength = multiplier.PixelLength;
				_multiplier.PixelFormat = ImageProcessingLibrary.GetCudaFormat( multiplier.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );


				// Only Saturate turns clipping on; every other clip value leaves it off.
				_isClipping = false;
				if ( clip == OperationClipping.Saturate )
				{
					_isClipping = true;
				}

				_processDesc = IPLClass.MakeProcessDescriptor( src );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();

				// Operand order is src, then multiplier, then dst, matching the constructor.
				Lib.Multiply( _srcObject, _multiplier, _dstObject, _isClipping, _processDesc );

				return 0;
			}

			private CCudaMemObject _srcObject;
			private CCudaMemObject _multiplier;
			private CCudaMemObject _dstObject;
			private bool _isClipping;
			private ProcessDescriptor _processDesc;
		}
		#endregion
		#region Divide

		/// <summary>
		/// The divisor image is passed as the second constructor argument, which that constructor
		/// names multiplier.
		/// </summary>
		public ArtImage Divide( ArtImage src, ArtImage divisor, ArtImage dst, OperationClipping clip )
		{
			ParamsDivide paramsToImageProcessingLibrary = new ParamsDivide( src, divisor, dst, clip );

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );

			return dst;
		}

		public class ParamsDivide : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsDivide()
			{
			}

			/// <summary>
			/// The second parameter, named multiplier, receives the divisor from Divide and is
			/// stored in the field _multiplier; src is the dividend.
			/// </summary>
			public ParamsDivide( ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip )
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );


				artImageStrage = multiplier.Storage as ArtDataStorageCUDAMemory;
				_multiplier = artImageStrage.MemObject;
				_multiplier.PixelLength = multiplier.PixelLength;
				_multiplier.PixelFormat = ImageProcessingLibrary.GetCudaFormat( multiplier.Format );


				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );


				// Same clipping mapping as Multiply: Saturate gives true, any other value false.
				_isClipping = false;
				if ( clip == OperationClipping.Saturate )
				{
					_isClipping = true;
				}

				_processDesc = IPLClass.MakeProcessDescriptor( src );
			}

			public override int ExeFunction()
			{
				CBasic Lib = new CBasic();

				// _multiplier here holds the divisor, so the call computes src over that image
				// into dst.
				Lib.Divide( _srcObject, _multiplier, _dstObject, _isClipping, _processDesc );

				return 0;
			}

			private CCudaMemObject _srcObject;
			private CCudaMemObject _multiplier;
			private CCudaMemObject _dstObject;
			private bool _isClipping;
			private ProcessDescriptor _processDesc;
		}
		#endregion
		#endregion

		#region IFiltering implementation
		#region Gauss
		/// <summary>
		/// tmp may be null; sigma is narrowed to float and order is passed through unchanged.
		/// </summary>
		public ArtImage Gauss( ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp )
		{
			ParamsGauss paramsToImageProcessingLibrary = new ParamsGauss( src, dst, sigma, order, tmp);

			IPLclass.cudaLibrary.command( paramsToImageProcessingLibrary );
			
			return dst;
		}
		

		/// <summary>
		/// Holds the source, destination, optional temporary image, descriptor, sigma and order for
		/// one Gauss call on CCudaFilterSimple.
		/// </summary>
		public class ParamsGauss : ImageProcessingLibrary.ParamsForCudaThread
		{
			public ParamsGauss()
			{
			}

			public ParamsGauss( ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp )
			{
				ArtDataStorageCUDAMemory artImageStrage = src.Storage as ArtDataStorageCUDAMemory;
				_srcObject = artImageStrage.MemObject;
				_srcObject.PixelLength = src.PixelLength;
				_srcObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( src.Format );

				artImageStrage = dst.Storage as ArtDataStorageCUDAMemory;
				_dstObject = artImageStrage.MemObject;
				_dstObject.PixelLength = dst.PixelLength;
				_dstObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( dst.Format );

				// tmp is optional: with null the field stays null and no storage cast is tried,
				// and with an image it must, like src and dst, use CUDA memory storage.
				_tmpObject = null;
				if ( tmp != null )
				{
					artImageStrage = tmp.Storage as ArtDataStorageCUDAMemory;
					_tmpObject = artImageStrage.MemObject;
					_tmpObject.PixelLength = tmp.PixelLength;
					_tmpObject.PixelFormat = ImageProcessingLibrary.GetCudaFormat( tmp.Format );
				}
				

				// Width, height and variableByteSize for the filter all come from this descriptor,
				// which is built from src.
				_processDesc = IPLClass.MakeProcessDescriptor( src );

				_sigma = (float)sigma;
				_order = order;
			}

			public override int ExeFunction()
			{
				// The filter goes through CCudaFilterSimple rather than CBasic, and it takes its
				// size as plain arguments instead of a descriptor.
				CCudaFilterSimple CudaFilterObj = new CCudaFilterSimple();

				// Only the source, destination, sigma, order and the three descriptor values are
				// passed; _tmpObject is not part of this call.
				CudaFilterObj.Gauss( _srcObject, _dstObject, _sigma, _order,
														_processDesc.width, _processDesc.height, _processDesc.variableByteSize );

				return 0;
			}

			private CCudaMemObject	_srcObject;
			private CCudaMemObject	_dstObject;
			private CCudaMemObject	_tmpObject;
			private ProcessDescriptor _processDesc;
			private float _sigma;
			private int _order;
		}
		#endregion
		#region Gradient
		public ArtImage Gradient( ArtImage src, ArtImage dst)
		{
			return src;
		}
		#endregion
		#endregion

		#region Geometrical
		#region Interpolate
		public ArtImage Interpolate( ArtImage src, ArtImage dst, double scale, InterpolateMethod method)
		{
			return src;
		}
		#endregion
		#endregion

		private IPLclass _ipl;
	}
}
