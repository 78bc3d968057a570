using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using log4net;
using ModelFramework;
using Utils;
using Data;
using JsonSerializer = ModelFramework.JsonSerializer;

namespace ModelComponent
{
    /// <summary>
    /// The model component factory.
    /// </summary>
    public class ModelComponentFactory : ComponentFactory
    {
        #region Boilerplate

        /// <summary>
        /// Gets a named logger for logging.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Monte Carlo object
        /// </summary>
        protected IMonteCarlo monteCarlo;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelComponentFactory"/> class.
        /// </summary>
        public ModelComponentFactory() : base(new DBMapper(), new JsonSerializer(), new Utils.Utils())
        {
            // Seeded from the clock, so runs built through this constructor differ unless another
            // generator is substituted later.
            monteCarlo = new MonteCarlo(new MonteCarloRandomGenerator(System.Convert.ToInt32(DateTime.Now.Ticks & int.MaxValue)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelComponentFactory"/> class.
        /// </summary>
        /// <param name="dbPersist">
        /// The database persistence for SQL interaction.
        /// </param>
        /// <param name="serializer">
        /// Object that can read JSON files.
        /// </param>
        /// <param name="monteCarlo">
        /// Random number generator.
        /// </param>
        /// <param name="utils">
        /// Common utilities.
        /// </param>
        public ModelComponentFactory(IDBPersist dbPersist, JsonSerializer serializer, IMonteCarlo monteCarlo, Utils.Utils utils) : base(dbPersist, serializer, utils)
        {
            this.monteCarlo = monteCarlo;
        }

        private object CreateModelComponent(string jsonFile, bool createMatrixReferences)
        {
            // The deserializer reads the file by path; this reader is only opened and then closed.
            JsonReader reader = new JsonTextReader(new StreamReader(jsonFile));
            ModelComponentBase modelComponentBase = serializer.DeserializeFile<ModelComponentBase>(jsonFile);
            reader.Close();

            object modelComponent = this.MakeComponent(
                modelComponentBase.modelComponentName,
                new object[] { this.GetCorrectMonteCarlo(monteCarlo, modelComponentBase), modelComponentBase });

            Dictionary<string, IDataReference> dataReferences = modelComponentBase.CreateDataReferences(dataReferenceFactory, modelComponent);

            // Matrix references are skipped when the flag is false; writer references are created
            // only within this branch.
            if (createMatrixReferences &&
                modelComponentBase.matrixReferences != null &&
                modelComponentBase.matrixReferences.Count > 0)
            {
                MatrixDataReferenceFactory matrixDataReferenceFactory = new MatrixDataReferenceFactory(serializer);
                modelComponentBase.CreateMatrixReferences(matrixDataReferenceFactory, modelComponent, Path.GetFileNameWithoutExtension(jsonFile));
                if (modelComponentBase.matrixWriterReferences != null &&
                modelComponentBase.matrixWriterReferences.Count > 0)
                {
                    modelComponentBase.CreateMatrixWriterReferences(matrixDataReferenceFactory, modelComponent, Path.GetFileNameWithoutExtension(jsonFile));
                }
            }

            SegmentDefinitionFactory sdFactory = null;
            // One factory is shared by both segmentation and the size function, so their segment
            // definitions come from the same source.
            if (modelComponent is ISegmented ||
                modelComponent is ISizeFunctionConsumer)
            {
                sdFactory = new SegmentDefinitionFactory(serializer);
            }

            if (modelComponent is ISegmented)
            {
                SegmentDefinition[] segmentDefinitions = modelComponentBase.CreateSegmentationReferences(sdFactory, modelComponent as ISegmented);
                foreach (SegmentDefinition segmentDefinition in segmentDefinitions)
                {
                    // Each DataRef must name a data reference created above; otherwise the
                    // dictionary lookup throws KeyNotFoundException.
                    segmentDefinition.DataReference = dataReferences[segmentDefinition.DataRef];
                }
            }
            {
                if (modelComponent is ISizeFunctionConsumer)
                {
                    SizeFunctionFactory sizeFunctionFactory = new SizeFunctionFactory(serializer, sdFactory);
                    modelComponentBase.CreateSizeFunction(sizeFunctionFactory, sdFactory, modelComponent as ISizeFunctionConsumer);
                }
                {
                    if (modelComponent is NestedModelComponent && modelComponentBase.nestList != null)
                    {
                        NestedModelComponent nestedModelComponent = modelComponent as NestedModelComponent;
                        nestedModelComponent.NestNodes = modelComponentBase.nestList;
                    }
                }
            }
            return modelComponent;
        }

        /// <summary>
        /// The create model component for shared matrix references.
        /// </summary>
        /// <param name="jsonFile">
        /// The JSON file.
        /// </param>
        /// <returns>
        /// The <see cref="ModelComponent"/>.
        /// </returns>
        public ModelComponent CreateModelComponentForSharedMatrixReferences(string jsonFile)
        {
            // Built without matrix references.
            return CreateModelComponent(jsonFile, false) as ModelComponent;
        }

        /// <summary>
        /// Creates a new model component based on a json file deserailzation
        /// </summary>
        /// <param name="jsonFile">
        /// The json file.
        /// </param>
        /// <returns>
        /// The <see cref="ModelComponent"/>.
        /// </returns>
        public ModelComponent CreateModelComponent(string jsonFile)
        {
            return CreateModelComponent(jsonFile, true) as ModelComponent;
        }

        #endregion Boilerplate
    }
}
