/*
 * Builds a school-escorting runnable component from a JSON definition file. The file is
 * deserialized into SchoolEscortComponentBase, and the class named by its modelComponentName is
 * instantiated through MakeComponent with a Monte Carlo source and the definition. The new
 * component's data references and matrix references are then attached, and the component is
 * returned.
 */
using Newtonsoft.Json;
using System.IO;
using Utils;
using Data;
using ModelFramework;

namespace ModelComponent{
	public class SchoolEscortComponentFactory : ComponentFactory{
		#region Fields
		protected IMonteCarlo monteCarlo;
		#endregion

		#region Create a component from a json file
		public SchoolEscortComponentFactory(IDBPersist dbPersist, ModelFramework.JsonSerializer serializer, IMonteCarlo monteCarlo, Utils.Utils utils)
			: base(dbPersist, serializer, utils){
			this.monteCarlo = monteCarlo;
		}

		public IRunnableComponent CreateComponent(string jsonFile){
			JsonReader jsonReader = new JsonTextReader(new StreamReader(jsonFile));
			SchoolEscortComponentBase schoolEscorting = serializer.DeserializeFile<SchoolEscortComponentBase>(jsonFile);
			jsonReader.Close();

			SchoolEscorting thisMC = MakeComponent(schoolEscorting.modelComponentName, new object[]{GetCorrectMonteCarlo(monteCarlo, schoolEscorting), schoolEscorting}) as SchoolEscorting;
			schoolEscorting.CreateDataReferences(dataReferenceFactory, thisMC);
			// The matrix references are keyed by the file name without its extension; for example
			// "escort.json" gives "escort".
			schoolEscorting.CreateMatrixReferences(new MatrixDataReferenceFactory(serializer), thisMC, Path.GetFileNameWithoutExtension(jsonFile));
			return thisMC;
		}
		#endregion
	}
}
