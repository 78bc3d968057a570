using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using Data;
using log4net;
using ModelComponent;
using ModelFramework;
using Utils;

namespace ModelComponent
{
   /// <summary>
    /// Base of all <see cref="ModelComponent"/> factories.  Provides common methods to be used by <see cref="DataAssemblyComponentFactory"/>.
 	/// <para>See <see cref="DataAssemblyComponentFactory.CreateDataAssemblyComponent"/> for details.</para>

    /// </summary>
    public abstract class ComponentFactory
    {
        /// <summary>
        /// One logger per declaring type, so factory messages are tagged with ComponentFactory
        /// rather than the subclass.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected IDBPersist dbPersist;
        protected ISerializer serializer;
        protected Utils.Utils utils;
        protected DataReferenceFactory dataReferenceFactory;

        /// <summary>
        /// The JsonSerializer is stored in the ISerializer field and also handed to the
        /// DataReferenceFactory, so both use the same serializer.
        /// </summary>
        public ComponentFactory(IDBPersist dbPersist,JsonSerializer serializer, Utils.Utils utils)
        {
            this.dbPersist = dbPersist;
            this.serializer = serializer;
            this.utils = utils;
            this.dataReferenceFactory = new DataReferenceFactory(dbPersist, utils, serializer);
        }

        /// <summary>
        /// Resolves "ModelComponent.&lt;componentName&gt;" in the ModelComponent assembly and calls
        /// the constructor that matches ctorArguments; an unresolvable name gives null instead of
        /// an exception.
        /// </summary>
        protected object MakeComponent(string componentName, params object[] ctorArguments)
        {
            String modelComponentTypeName = string.Format("ModelComponent.{0}, ModelComponent", componentName);

            // Passing false means an unknown component name is logged and returned as null instead
            // of throwing, so callers must check the result.
            Type modelComponentClass = Type.GetType(modelComponentTypeName, false);
            if (modelComponentClass == null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("Unable to resolve type from type name '{0}'", modelComponentTypeName);
                return null;
            }

            // Activator.CreateInstance throws MissingMethodException if no public constructor
            // matches the argument types.
            object component = Activator.CreateInstance(modelComponentClass, ctorArguments);
            
            if(component == null)
            {
                InvalidDataException ex = new InvalidDataException(string.Format("Failed to create model component of type {0}", modelComponentTypeName));
                log.Debug(ex.Message);
                throw ex;
            }
            return component;
        }

        /// <summary>
        /// Returns defaultMonteCarlo unless the component's configuration sets randomSeed, in which
        /// case the component gets its own reproducible random stream.
        /// </summary>
        protected IMonteCarlo GetCorrectMonteCarlo(IMonteCarlo defaultMonteCarlo, ComponentBase mcBase)
        {
            IMonteCarlo monteCarlo = defaultMonteCarlo;

            // An integer-valued random seed was defined in the configuration file for
            // the model component being built.  Create an IMonteCarlo instance based
            // on this seed and use to drive the new instance of the model component
            // being built.
            if (mcBase.randomSeed != null)
                monteCarlo = new MonteCarlo(new ReproducibleRandom(mcBase.randomSeed.Value));

            return monteCarlo;
        }
    }
}
