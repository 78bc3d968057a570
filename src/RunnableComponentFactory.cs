/*
 * Builds runnable model components from a Python configuration script. It runs the script through
 * the Python manager so that it writes a JSON file into the working directory, reads the
 * instantiationType entry from that file, and passes the file path to the matching sub-factory.
 * The sub-factories are created once in the constructor and share the same persistence,
 * serializer, Monte Carlo and utils objects. Multimodel components call back into
 * CreateRunnableComponent for each submodel, and any component implementing IValidate has its
 * errors logged and printed but is still returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Threading;
using Data;
using ModelFramework;
using Newtonsoft.Json;
using Utils;

namespace ModelComponent
{
    public class RunnableComponentFactory : IRunnableComponentFactory
    {
        /// <summary>
        /// These values are matched by the switch against the instantiationType string read from
        /// the JSON, so a configuration must use exactly these spellings (the comparison is
        /// case-sensitive).
        /// </summary>
        private const string INSTANTIATION_TYPE_DATA_ASSEMBLY_COMPONENT = "DataAssemblyComponent";
        private const string INSTANTIATION_TYPE_MODEL_COMPONENT = "ModelComponent";
        private const string INSTANTIATION_TYPE_MULTIMODEL_COMPONENT = "MultiModelComponent";
        private const string INSTANTIATION_TYPE_TOUR_TIME_OF_DAY_COMPONENT = "TimeOfDayComponent";
        private const string INSTANTIATION_TYPE_SCHOOL_ESCORT_COMPONENT = "SchoolEscortComponent";

        private ModelComponentFactory modelComponentFactory;
        private MultiModelComponentFactory multiModelComponentFactory;
        private TourTimeOfDayComponentFactory tourTimeOfDayComponentFactory;
        private DataAssemblyComponentFactory dataAssemblyComponentFactory;
        private SchoolEscortComponentFactory schoolEscortComponentFactory;

        private ISerializer serializer;
        private IPythonManager pythonManager;

        /// <summary>
        /// Masking the tick count with 0x7FFFFFFF keeps the seed non-negative and within int range,
        /// so Convert.ToInt32 cannot overflow; each instance gets a time-based seed, so runs are
        /// not repeatable through this constructor.
        /// </summary>
        public RunnableComponentFactory(IPythonManager pythonManager)
            : this(new DBMapper(), new ModelFramework.JsonSerializer(), new MonteCarlo(new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & 0x7FFFFFFF))), new Utils.Utils(), pythonManager)
        { 
        }

        private static readonly log4net.ILog log
            = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly String INSTANTIATION_TYPE_KEY = "instantiationType";

        private delegate IRunnableComponent factoryMethod(string jsonFile);

        public RunnableComponentFactory(IDBPersist dbPersist, ModelFramework.JsonSerializer serializer, IMonteCarlo monteCarlo, Utils.Utils utils, IPythonManager pythonManager)
        {
            this.serializer = serializer;
            this.pythonManager = pythonManager;

            // The multimodel factory is handed this model component factory, so it has to be
            // created first.
            modelComponentFactory = new ModelComponentFactory(dbPersist, serializer, monteCarlo, utils);
            multiModelComponentFactory = new MultiModelComponentFactory(dbPersist, serializer, monteCarlo, utils, modelComponentFactory);
            tourTimeOfDayComponentFactory = new TourTimeOfDayComponentFactory(dbPersist, serializer, monteCarlo, utils);
            dataAssemblyComponentFactory = new DataAssemblyComponentFactory(dbPersist, serializer, utils);
            schoolEscortComponentFactory = new SchoolEscortComponentFactory(dbPersist, serializer, monteCarlo, utils);
        }

        public IRunnableComponent CreateRunnableComponent(string pythonScriptFileSpec, string workingDirectory)
        {
            // Top-level calls never request shared matrix references; only the recursive submodel
            // calls do.
            return CreateRunnableComponent(pythonScriptFileSpec, workingDirectory, false);
        }
        public IRunnableComponent CreateRunnableComponent(string pythonScriptFileSpec, string workingDirectory, bool createMatrixReferences)
        {
            // This blocks until the Python process exits. The JSON path is then derived from the
            // script's base name, e.g. script "mode.py" with working directory "run" gives
            // "run\mode.json".
            CreateJsonFileFromConfiguration(pythonScriptFileSpec, workingDirectory);
            string jsonFileSpec = Path.Combine(workingDirectory, Path.GetFileNameWithoutExtension(pythonScriptFileSpec) + ".json");

            // read json file
            Dictionary<String, Object> configuration = null;
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(jsonFileSpec)))
            {
                configuration = serializer.DeserializeFile<Dictionary<String, Object>>(jsonFileSpec);
            }

            // if no type is specified, it's a model component
            String instantiationType = INSTANTIATION_TYPE_MODEL_COMPONENT;
            // A configuration with no instantiationType entry falls back to a plain model
            // component.
            if (configuration.ContainsKey("instantiationType"))
            {
                instantiationType = configuration[INSTANTIATION_TYPE_KEY].ToString();
            }

            // instantiate using the abstract factory methods for the type found
            IRunnableComponent rc = null;
            switch (instantiationType)
            {
                case INSTANTIATION_TYPE_MODEL_COMPONENT:
                    // True only when this call builds a submodel of a multimodel component.
                    if (createMatrixReferences)
                        rc = modelComponentFactory.CreateModelComponentForSharedMatrixReferences(jsonFileSpec);
                    else
                        rc = modelComponentFactory.CreateModelComponent(jsonFileSpec);
                    break;
                case INSTANTIATION_TYPE_MULTIMODEL_COMPONENT:
                    MultiModelComponent mmComponent = multiModelComponentFactory.CreateMultiModelComponent(jsonFileSpec);
                    // Any existing submodel dictionary is replaced, then filled from subModels,
                    // whose keys are submodel names and whose values are script paths passed back
                    // into CreateRunnableComponent.
                    mmComponent.ModelComponents = new Dictionary<string, ModelComponent>();
                    // Each submodel is built recursively from its script, with shared matrix
                    // references requested.
                    foreach (KeyValuePair<string, string> subModelEl in mmComponent.MmcBase.subModels)
                    {
                        // The "as" cast yields null when the submodel script builds a different
                        // component type, and that null is stored under the submodel name.
                        ModelComponent modelComponent = CreateRunnableComponent(subModelEl.Value, workingDirectory, true) as ModelComponent;
                        mmComponent.ModelComponents.Add(subModelEl.Key, modelComponent);
                    }

                    rc = mmComponent;
                    break;
                case INSTANTIATION_TYPE_TOUR_TIME_OF_DAY_COMPONENT:
                    rc = tourTimeOfDayComponentFactory.CreateComponent(jsonFileSpec);
                    break;
                case INSTANTIATION_TYPE_DATA_ASSEMBLY_COMPONENT:
                    rc = dataAssemblyComponentFactory.CreateDataAssemblyComponent(jsonFileSpec);
                    break;
                case INSTANTIATION_TYPE_SCHOOL_ESCORT_COMPONENT:
                    rc = schoolEscortComponentFactory.CreateComponent(jsonFileSpec);
                    break;
                default:
                    // An unrecognized type throws instead of returning null, so callers never
                    // receive a null component from this method.
                    throw new Exception(string.Format("RunnableComponentFactory doesn't recognize instantiationType {0}", instantiationType));
            }
            // Validation is advisory here: errors go to the log and the console, and the component
            // is returned either way; a null error list means nothing is reported.
            if (rc is IValidate)
            {
                // call validate
                IList<String> validationErrors = (rc as IValidate).Validate();
                if (validationErrors != null)
                {
                    foreach (String el in validationErrors)
                    {
                        log.Error(el);
                        Console.WriteLine(el);
                    }
                }
            }
            // return bootstrapped component.  caller will assign data sources in cases where data
            // is not acquired during bootstrapping, as in the case of applications like CalSim.
            return rc;
        }

        private void AddSharedMatrixReferencesToModelComponent(ModelComponent mc, MultiModelComponent mmc)
        {
            if (mmc.MatrixReferences == null) return;
            foreach (var kvp in mmc.MatrixReferences)
            {
                string bindingName = "MatrixReferences";
                Type t = mc.GetType();
                var p = t.GetProperty(bindingName);
                if (null == p)  // not a property, therefore a field
                {
                    bindingName = "MatrixReferences";
                    p = t.GetProperty(bindingName);
                    var dict = p.GetValue(mc, null) as Dictionary<string, MatrixReaderDataReference>;
                    if (dict == null)  // not a dictionary either, therefore a member database
                    {
                        dict = new Dictionary<string, MatrixReaderDataReference>();
                        p.SetValue(mc, dict, null);
                    }
                    dict.Add(kvp.Key, kvp.Value);  // just add our matrix reference to the list of database matrix references
                }
                else    // is a property so assign directly
                {
                    p.SetValue(mc, kvp.Value, null);
                }
            }
        }

        // an approach to host components from GISDK as they are designed and tested in GenericModelComponentWrapper.py
        // is to create an instance of a component from its wrapper script configuration, serialize the results to json
        // and then inject the metadata into an C# configuration instance using custom factories

        private void CreateJsonFileFromConfiguration(string fileSpec, string pathToScripts)
        {
            // Runs the wrapper script with python.exe and waits on a ManualResetEvent that the
            // exit handler sets. The wait has no timeout, so a script that never exits blocks the
            // calling thread indefinitely.
            log.Debug(string.Format("fileSpec: {0}, pathToScripts: {1}", fileSpec, pathToScripts));

            // generate the configuration file for this python script
            ManualResetEvent done = new ManualResetEvent(false);
            // Clearing first matters because the same Python manager is reused across recursive
            // submodel calls, and a handler left from an earlier call would set that call's event
            // rather than this one.
            pythonManager.ClearExitedHandlers();
            pythonManager.AddExitedHandler((sender, e) => { done.Set(); });            
            pythonManager.Executable = "python.exe";
            pythonManager.Start(fileSpec, pathToScripts);
            done.WaitOne();
        }
    }
}
