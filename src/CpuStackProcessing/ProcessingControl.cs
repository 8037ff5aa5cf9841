/*
 * Holds a collection of step lists and saves it to, or loads it from, an XML file. The constructor
 * creates one ProcessingSteps list and adds that same object as the first entry of
 * ProcessingStepCollection, so steps added to ProcessingSteps also appear in the collection. Save
 * and load both build an XmlSerializer for List<List<ProcessingStep>> and pass the runtime types
 * from GetProcessingTypes as extra known types, which lets derived step classes be written and
 * read. A load replaces the collection and refills ProcessingSteps from the first loaded list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.Generic;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.ProcessingService.Common.IO;
using BraroTec.ProcessingService.Common.Logging;

namespace BraroTec.Peldarel.Imaging.CpuStackProcessing
{
   public class ProcessingControl
   {
      #region constructors
      public ProcessingControl()
      {
         ProcessingSteps = new ProcessingSteps();
         // ProcessingSteps derives from List<ProcessingStep>, so it can itself be the collection's
         // first list rather than a copy.
         ProcessingStepCollection.Add(ProcessingSteps);
      }
      #endregion constructors

      #region properties
      private ProcessingSteps _ProcessingSteps;
      public ProcessingSteps ProcessingSteps
      {
         get { return _ProcessingSteps; }
         set { _ProcessingSteps = value; }
      }

      private List<List<ProcessingStep>> _ProcessingStepCollection = new List<List<ProcessingStep>>();
      public List<List<ProcessingStep>> ProcessingStepCollection
      {
         get { return _ProcessingStepCollection; }
         set { _ProcessingStepCollection = value; }
      }
      #endregion properties

      #region methods
      public Type[] GetProcessingTypes()
      {
         // Counting first gives the array its exact size, e.g. lists of 2 and 3 steps give 5
         // entries; a type used by several steps appears once per step.
         int NumStepsTotal = 0;
         foreach (List<ProcessingStep> list in ProcessingStepCollection)
         {
            NumStepsTotal += list.Count;
         }

         Type[] types = new Type[NumStepsTotal];

         int StepCounter = 0;
         foreach (List<ProcessingStep> list in ProcessingStepCollection)
         {
            foreach (ProcessingStep step in list)
            {
               types[StepCounter++] = step.GetType();
            }
         }
         return types;
      }

      public void SaveToXml(string filename)
      {
         // An empty name writes nothing; failures while opening or serializing go to the error
         // callback below and are logged there.
         if (filename == "")
         {
            return;
         }

         Logging.Trace(Logging.Type.Info, "Processing", "Saving collection to :" + filename);

         XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
         // Mapping the empty prefix to the empty namespace keeps the serializer from adding the
         // xsi and xsd declarations to the root element.
         ns.Add("", "");

         FileSafetyUtils.TryOpenWriter(filename,
            writer =>
            {
               XmlSerializer ser = new XmlSerializer(typeof(List<List<ProcessingStep>>), GetProcessingTypes());
               ser.Serialize(writer, ProcessingStepCollection, ns);
               Logging.Trace(Logging.Type.Info, "Processing", "collection saved to :" + filename);
            },
            ex =>
            {
               Logging.Trace(Logging.Type.Error, "Processing", string.Format("Save Error: {0}", ex.Message));
               LogFactory.IO?.Error(string.Format("Failed to serialize to file '{0}'. Error:{1}", filename, ex));
            });

      }

      public void LoadFromXml(string filename)
      {
         List<List<ProcessingStep>> list = LoadProcessingStepsFromXml(filename);
         // A null list, which LoadProcessingStepsFromXml returns after a failed read, leaves the
         // current collection and steps unchanged.
         if (list != null)
         {
            ProcessingStepCollection = list;
            // ProcessingSteps is cleared and refilled rather than replaced, so after a load it is
            // a different list from ProcessingStepCollection[0], though both hold the same step
            // objects.
            ProcessingSteps.Clear();
            List<ProcessingStep> innerList = list[0];
            foreach (ProcessingStep step in innerList)
            {
               ProcessingSteps.Add(step);
            }
         }
      }

		public List<List<ProcessingStep>> LoadProcessingStepsFromXml(string filename)
		{
		   XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
		   ns.Add("", "");

		   return FileSafetyUtils.TryOpenReader(filename,
         reader =>
		   {
            // The known types are the library's steps, named on ProcessingStep, and the types of the
            // steps currently loaded.
            XmlSerializer ser = new XmlSerializer(typeof (List<List<ProcessingStep>>), GetProcessingTypes());
            return ser.Deserialize(reader) as List<List<ProcessingStep>>;
         },
         ex =>
         {
            Logging.Trace(Logging.Type.Error, "Processing", string.Format("Load Exception: {0}", ex.Message));
            LogFactory.IO?.Error(string.Format("Failed to deserialize file '{0}'. Error: {1}", filename, ex));
            return null;
         });
		}
      #endregion methods

   }
}
