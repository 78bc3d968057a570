/*
 * Builds a tour or stop time-of-day component from a JSON configuration file. CreateComponent
 * deserializes the file, has the inherited MakeComponent create the named component, and rejects
 * any other component type. It then builds the component's data references and, for segmented
 * components, links each segment definition to its reference by name.
 */
using System.Collections.Generic;
using System.IO;
using Data;
using ModelFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using Utils;

namespace ModelComponent
{
    public class TourTimeOfDayComponentFactory : ComponentFactory
    {
        /// <summary>
        /// Default Monte Carlo source; GetCorrectMonteCarlo receives it together with each
        /// deserialized configuration and picks the source the new component gets.
        /// </summary>
        protected IMonteCarlo monteCarlo;

        public TourTimeOfDayComponentFactory(IDBPersist dbPersist, ModelFramework.JsonSerializer serializer, IMonteCarlo monteCarlo, Utils.Utils utils)
            : base(dbPersist, serializer, utils)
        {
            this.monteCarlo = monteCarlo;
        }

        public IRunnableComponent CreateComponent(string jsonFile)
        {
            JsonReader reader = new JsonTextReader(new StreamReader(jsonFile));
            TourTimeOfDayComponentBase ctBase =
                serializer.DeserializeFile<TourTimeOfDayComponentBase>(jsonFile);
            reader.Close();

            //Make the proper model component and sets its Properties and Fields if needed
            ModelComponent component =
                MakeComponent(ctBase.modelComponentName, GetCorrectMonteCarlo(monteCarlo, ctBase), ctBase) as ModelComponent;

            //Check for valid Component
            if (!(component is TourTimeOfDaySubmodel || component is StopTimeOfDaySubmodel))
                throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidComponent,
                    "Invalid model component for TimeOfDayComponent.");

            // This runs only after the type check, so references are built only for a validated
            // submodel. The returned map is looked up by each segment definition's DataRef below.
            Dictionary<string, IDataReference> dataReferences = ctBase.CreateDataReferences(dataReferenceFactory, component);

            //Set Segmentation References
            if (component is ISegmented)
            {
                SegmentDefinition[] segmentDefinitions =
                    ctBase.CreateSegmentationReferences(new SegmentDefinitionFactory(serializer), component as ISegmented);
                foreach (SegmentDefinition segmentDefinition in segmentDefinitions)
                {
                    // The Dictionary indexer throws KeyNotFoundException when a segment's DataRef
                    // matches no reference created above, so every segment must name a configured
                    // reference.
                    segmentDefinition.DataReference = dataReferences[segmentDefinition.DataRef];
                }
            }

            return component;
        }
    }
}
