/*
 * Base type for one processing step, plus the batch helper it uses. ProcessingLoop times a run,
 * ensures the destination directory, opens a results.txt report there, calls the overridable
 * ProcessingLoopInternal, then closes the report and writes the step's own settings as XML to
 * private_data.xml next to any private data. ProcessingLoopParallel instead maps each input file
 * to an output path and hands the items to EachParallel, which calls ProcessingStepFunction for
 * each. The report writer is a static field, so all step instances share a single open report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Serialization;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.ProcessingService.Common.ErrorHandling;
using BraroTec.ProcessingService.Common.IO;
using BraroTec.ProcessingService.Common.Logging;
using System.IO;

namespace BraroTec.Peldarel.Imaging.CpuStackProcessing
{
   /// <summary>
   /// Abstract class for processing step; the library's derived steps are named with XmlInclude so
   /// that a saved step list reads back into any control.
   /// </summary>
   [XmlInclude(typeof(StackProcessing.TurboRegistration))]
   public class ProcessingStep
   {
      public delegate void ProcessingLoopDelegate(string[] filesToProcess, string destination);

      public ProcessingStep()
      {
      }

      #region properties

      /// <summary>
      /// Kept out of the XML description; it runs from the start of ProcessingLoop until the run
      /// ends or fails.
      /// </summary>
      [XmlIgnore]
      public HiResTimer _timer = new HiResTimer();

      /// <summary>
      /// XmlSerializer writes only public read/write members, so this get-only Name, like
      /// Description and ProcessingHardware, is not in the saved description, while Comment and
      /// DestinationDirectory are.
      /// </summary>
      [System.ComponentModel.Category("Zero")]
      public virtual string Name
      {
         get { return "base_class_name"; }
      }

      private string _Comment = "";
      [System.ComponentModel.Category("Zero")]
      public string Comment
      {
         get { return _Comment; }
         set { _Comment = value; }
      }

      [System.ComponentModel.Category("Zero")]
      public virtual string Description
      {
         get { return "No description yet."; }
      }

      /// <summary>
      /// Null until set; FullDestinationDirectory then concatenates it as an empty string.
      /// </summary>
      private string _DestinationDirectory;
      [System.ComponentModel.Category("Basic")]
      [System.ComponentModel.Description("Name for the destination directory of the processing results.")]
      public string DestinationDirectory
      {
         get { return _DestinationDirectory; }
         set { _DestinationDirectory = value; }
      }

      [System.ComponentModel.Category("Zero")]
      public virtual Art.ProcessingHardware ProcessingHardware
      {
         get { return Art.ProcessingHardware.Processor; }
      }

      #endregion properties

      /// <summary>
      /// Derived steps override this with their work; the base only logs a trace line.
      /// </summary>
      public virtual void ProcessingLoopInternal(string[] filesToProcess, string destination)
      {
         Logging.Trace(Logging.Type.Info, "Processing", "Calling 'ProcessingLoopInternal' with no functionality - is that the intention?");
      }

      public virtual void ProcessingLoop(string[] filesToProcess, string destination)
      {
         try
         {
            _timer.Start();
            // The directory has to exist before PrepareWriter opens results.txt inside it.
            PrepareDestination(destination);
            PrepareWriter(destination);

            WriteLine(Name + " started");

            ProcessingLoopInternal(filesToProcess, destination);

            _timer.Stop();
            WriteLine("Processing time was " + FormatingHelper.TimeFormat(_timer.Time));

            ReleaseWriter();
            // The report is closed before the description is saved, and the catch block repeats
            // these closing steps so a failed run still gets its timing line and description.
            SaveDescription(destination + "\\private_data.xml");
         }
         catch (System.Exception ex)
         {
            // The exception goes to the log and the report and is not rethrown, so callers of
            // ProcessingLoop do not see it.
            WriteLine("Processing exception: " + ex.Message);
            _timer.Stop();
            WriteLine("Processing time was " + FormatingHelper.TimeFormat(_timer.Time));
            ReleaseWriter();
            SaveDescription(destination + "\\private_data.xml");
         }
      }

      /// <summary>
      /// Processes every file of filesToProcess with ProcessingStepFunction; the result of each file
      /// goes under the same file name to the folder destination + DestinationDirectory.
      /// </summary>
      public virtual void ProcessingLoopParallel(string[] filesToProcess, string destination)
      {
         ProccesingItem[] itemsToProcess = new ProccesingItem[filesToProcess.Length];
         // Paths become FullDestinationDirectory(destination) + file name, e.g. destination "out"
         // with DestinationDirectory "gauss" gives "out\gauss\img1.tif".
         string destinationFolder = FullDestinationDirectory(destination);
         for (int i = 0; i < filesToProcess.Length; i++)
         {
            var src = filesToProcess[i];
            itemsToProcess[i] = new ProccesingItem(src, destinationFolder + Path.GetFileName(src));
         }

         // EachParallel returns once every item has run and rethrows an exception raised by
         // ProcessingStepFunction.
         itemsToProcess.EachParallel(ProcessingStepFunction);
      }

      /// <summary>
      /// This function should be redefenied in the derived classes
      /// </summary>
      public virtual void ProcessingStepFunction(ProccesingItem item)
      {
         // Derived steps override this; the base only prints the two paths to the console.
         Console.WriteLine("SRC:" + item.srcName + "; DST:" + item.dstName);
      }

      /// <summary>
      /// Hook for derived steps to write extra data; SaveDescription calls it with the configured
      /// private data file path.
      /// </summary>
      public virtual void SavePrivateData(string directory)
      {
      }

      public virtual void SaveDescription(string filename)
      {
         ProcessingSteps xList = new ProcessingSteps();
         int NumSteps = xList.Count;
         Type[] vType = new Type[NumSteps];

         for (int i = 0; i < NumSteps; ++i)
         {
            vType[i] = xList[i].GetType();
         }

         // No namespaces used in XML
         XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
         ns.Add("", "");

         // we retry files save on IO problems. 
         IoRetryPolicy.Default.TryExecute(() =>
         {
            // The step is written through its base type ProcessingStep; IoRetryPolicy.Default
            // repeats the attempt on IO problems and the second callback logs the final failure.
            SerializationHelper.SerializeXmlAndOverride<ProcessingStep>(filename, this, ns);
         }, (exception, logger) =>
         {
            logger?.Error($"Failed to serialize file '{filename}'. Error: {exception}");
            Logging.Trace(Logging.Type.Error, "ProcessingStep", $"SaveDescription() Error:'{exception.Message}' while writing processing description from {GetType().ToString()}");
         });

         try
         {
            // The private data file sits in the same directory as the description file; an
            // exception here is only logged.
            SavePrivateData(Path.GetDirectoryName(filename) + "\\" + ArtGlobalConfiguration.PrivateDataFileName);
         }
         catch (System.Exception ex)
         {
            Logging.Trace(Logging.Type.Error, "2_ProcStep", "SavePrivateData() Error:" + ex.Message);
         }
      }

      /// <summary>
      /// Creates a subdirectory under input path
      /// </summary>
      public ReturnConsts PrepareDestination(string dstDirectory)
      {
         // An existing directory returns AlreadyExists, not OK, so OK means the directory was
         // newly created.
         if (DirSafetyUtils.Exists(dstDirectory))
         {
            return ReturnConsts.AlreadyExists;
         }

         try
         {
            DirSafetyUtils.Create(dstDirectory);
         }
         catch (Exception)
         {
            // A failure to create is turned into a return code instead of an exception.
            return ReturnConsts.CouldNotCreateDestinationDirectory;
         }

         return ReturnConsts.OK;
      }

      public string FullDestinationDirectory(string rootDirectory)
      {
         // A separator is added only when rootDirectory lacks a trailing backslash: "out" and
         // "out\" both give "out\gauss\" for DestinationDirectory "gauss"; an empty root gives
         // LastIndexOf -1, equal to Length - 1, so the result is just "gauss\".
         string rootNew = rootDirectory + DestinationDirectory + "\\";
         if (rootDirectory.LastIndexOf('\\') != (rootDirectory.Length - 1))
         {
            rootNew = rootDirectory + "\\" + DestinationDirectory + "\\";
         }
         return rootNew;
      }

      // writing to the result file functions
      [XmlIgnore]
      public static TextWriter writer = null;
      /// <summary>
      /// Sets the static writer shared by every step, so opening a report for one step replaces the
      /// reference any other step was using.
      /// </summary>
      public void PrepareWriter(string destination)
      {
         try
         {
            // StreamWriter creates or overwrites results.txt; if that fails, writer is null and
            // WriteLine only logs.
            writer = new StreamWriter(destination + "\\results.txt");
         }
         catch (System.Exception ex)
         {
            Logging.Trace(Logging.Type.Warning, "Processing", "No written report for the reason:" + ex.Message + ";No report result.txt file.");
            writer = null;
         }
      }

      public void WriteLine(string infoLine)
      {
         // Every line goes to the log under the step's Name, and to the report only while a writer
         // is open.
         Logging.Trace(Logging.Type.Info, this.Name, infoLine);

         if (writer == null)
         {
            return;
         }

         writer.WriteLine(infoLine);
      }

      public void ReleaseWriter()
      {
         if (writer == null)
         {
            return;
         }

         // Close flushes buffered lines to results.txt; setting null afterwards keeps later
         // WriteLine calls away from the closed writer.
         writer.Close();
         writer = null;
      }
   }

   public static class ParallelExtensions
   {
      /// <summary>
      /// Runs action on every element on pool threads, one batch at a time, and returns only after
      /// each batch has finished. An exception of action is thrown again here once its batch has
      /// finished, and the later batches do not run.
      /// </summary>
      public static void EachParallel<T>(this IEnumerable<T> list, Action<T> action)
      {
         // Copying to an array once keeps the repeated Count, Skip and First calls from
         // enumerating the source again.
         list = list.ToArray();
         int iCount = list.Count();

         if (iCount == 0)
         {
            return;
         }

         // A single item runs on the calling thread, so its exception propagates directly.
         if (iCount == 1)
         {
            action(list.First());
            return;
         }

         var processorCount = Environment.ProcessorCount;
         // The batch size is forced to 1 whatever the processor count, so each batch holds one
         // item and the items run one after another, each on a pool thread.
         processorCount = 1;
         var set = processorCount;


         // The bound uses <=, so when the count is a multiple of set the last batch is empty and
         // skipped, e.g. 8 items with set 4 give i = 0, 1, 2, and batch 2 is empty.
         for (int i = 0; i <= list.Count() / set; i++)
         {
            var current = list.Skip(i * set).Take(set).ToArray();
            if (current.Count() == 0)
               continue;

            // multithread and wait
            ManualResetEvent[] resetEvents = new ManualResetEvent[current.Count()];
            // Shared by the batch's callbacks; if more than one throws, only the last captured
            // exception is kept.
            ExceptionDispatchInfo error = null;
            int resCounter = 0;
            foreach (var item in current)
            {
               resetEvents[resCounter] = new ManualResetEvent(false);
               ThreadPool.QueueUserWorkItem(new WaitCallback(
                                   (data) =>
                                   {
                                      // The index travels in the state array so each callback sets
                                      // its own event; reading resCounter inside the lambda would
                                      // see its later values.
                                      int index = (int)(((object[])data)[0]);
                                      // An exception is kept for the calling thread, and the event
                                      // is set whatever action does.
                                      try
                                      {
                                         action((T)(((object[])data)[1]));
                                      }
                                      catch (Exception ex)
                                      {
                                         error = ExceptionDispatchInfo.Capture(ex);
                                      }
                                      finally
                                      {
                                         resetEvents[index].Set();
                                      }
                                   }), new object[] { resCounter, item });
               resCounter++;
            }
            // The batch size keeps the handle count under the 64 handles WaitAll accepts.
            WaitHandle.WaitAll(resetEvents);
            foreach (ManualResetEvent resetEvent in resetEvents)
            {
               resetEvent.Dispose();
            }
            // Throw rethrows the captured exception with its original stack trace, and the
            // remaining batches do not run.
            error?.Throw();
         }
      }
   }
}
