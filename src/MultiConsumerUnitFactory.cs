/*
 * Builds model components from JSON configuration and runs two discrete-choice models over them.
 * MultiModelComponentFactory deserializes a configuration file, creates the component named in it,
 * and then attaches data and matrix references to that component. IndNonMND walks person records;
 * for each one it refreshes segment coefficients and value vectors, picks one alternative with a
 * multinomial logit seeded from the person id, and writes one output record per generated tour.
 * FullyJointTourSubmodelParticipation needs PrepareModel before Run; each Run copies the first row
 * of every mapped data reference into its value arrays, sets the recalculation flag, chooses, and
 * stores the result in Choice. In both models the same value arrays and flag are handed to every
 * alternative, and Run writes into those arrays.
 */
using ModelFramework;
using ModelFramework.Extensions;
using ModelComponent.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Data;
using Utils;

namespace ModelComponent
{
	public class MultiModelComponentFactory : ComponentFactory
	{
		/// <summary>
		/// Default Monte Carlo source; CreateMultiModelComponent passes it through
		/// GetCorrectMonteCarlo together with the configuration before building the component.
		/// </summary>
		protected IMonteCarlo monteCarlo;
		private ModelComponentFactory modelComponentFactory;

		public MultiModelComponentFactory( IDBPersist dbPersist, ModelFramework.JsonSerializer serializer, IMonteCarlo monteCarlo,
			Utils.Utils utils, ModelComponentFactory modelComponentFactory ) : base( dbPersist, serializer, utils )
		{
			this.modelComponentFactory = modelComponentFactory;
			this.monteCarlo = monteCarlo;
		}

		public MultiModelComponent CreateMultiModelComponent( string jsonFile )
		{
			JsonReader jsonReader = new JsonTextReader( new StreamReader( jsonFile ) );
			// The configuration is deserialized straight from the file path by the framework
			// serializer.
			MultiModelComponentBase modelComponentBase = serializer.DeserializeFile<MultiModelComponentBase>( jsonFile );
			jsonReader.Close();

			// The component must exist before any references are created, because
			// CreateDataReferences and CreateMatrixReferences both receive it.
			MultiModelComponent model = MakeMultiModelComponent( GetCorrectMonteCarlo( monteCarlo, modelComponentBase ), modelComponentBase );
			modelComponentBase.CreateDataReferences( dataReferenceFactory, model );

			// Matrix references are optional: a null or empty list skips this step and its factory
			// entirely.
			if( ( modelComponentBase.matrixReferences != null ) && ( modelComponentBase.matrixReferences.Count > 0 ) )
			{
				MatrixDataReferenceFactory matrixReferenceFactory = new MatrixDataReferenceFactory( serializer );

				// The matrix references get the configuration's file name without folder or
				// extension, e.g. "models/inm.json" gives "inm".
				modelComponentBase.CreateMatrixReferences( matrixReferenceFactory, model, Path.GetFileNameWithoutExtension( jsonFile ) );
			}

			return model;
		}

		private MultiModelComponent MakeMultiModelComponent( IMonteCarlo monteCarlo, MultiModelComponentBase mcBase )
		{
			// The arguments are packed in the order (Monte Carlo, configuration), so the named
			// component needs a matching constructor; a created object that is not a
			// MultiModelComponent makes the cast throw InvalidCastException.
			return ( MultiModelComponent )MakeComponent( mcBase.modelComponentName, new object[] { monteCarlo, mcBase } );
		}
	}

	/// <summary>
	/// Individual non-mandatory tour generation: one logit choice per person record, expanded into
	/// one output record per tour.
	/// </summary>
	public class IndNonMND : ModelComponent, ISegmented
	{
    	private static readonly log4net.ILog log = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

		private IAlternative[] alternatives;
		private MultinomialLogit mnLogit;
		/// <summary>
		/// The same flag instance goes to every alternative; Run sets it once per person, before
		/// the choice for that person is made.
		/// </summary>
		private RecalculationFlag sharedRecalcFlagForDurables = new RecalculationFlag();

		/// <summary>
		/// Run indexes this array for every person, so it has to be assigned before Run is called.
		/// </summary>
		public SegmentDefinition[] SegmentDefinitions { get; set; }
		/// <summary>
		/// Maps a position in the sub-tour count array to its tour purpose; only positions 0 to 4
		/// exist.
		/// </summary>
		Dictionary<int, OutingPurposes> indexToTourPurpose = new Dictionary<int, OutingPurposes>();
        /// <summary>
        /// Stays -1 until ReadyToRun reads the configured value.
        /// </summary>
        int firstIndNonManTourId = -1;

        /// <summary>
        /// Added to the person-level seed, so this model's seed differs from one built on the same
        /// base with another offset, such as 8 in FullyJointTourSubmodelParticipation.
        /// </summary>
        int RandomSeedDecouplerOffset = 9;

		public IndNonMND( IMonteCarlo monteCarlo, ModelComponentBase modelcomponentbase )
		{
			MonteCarlo = monteCarlo;
			ModelComponentBase = modelcomponentbase;
			mnLogit = new MultinomialLogit( monteCarlo );

            // Setup the map for outputing tour types

            indexToTourPurpose.Add(0, OutingPurposes.Meal);
            indexToTourPurpose.Add(1, OutingPurposes.Shop);
            indexToTourPurpose.Add(2, OutingPurposes.PersonalBusiness);
            indexToTourPurpose.Add(3, OutingPurposes.SocialRecreation);
            indexToTourPurpose.Add(4, OutingPurposes.Escort);
        }

		/// <summary>
		/// Validates configuration before Run does any work, and sets firstIndNonManTourId as a
		/// side effect.
		/// </summary>
		public bool ReadyToRun()
		{
			System.Console.WriteLine( "in IndNonMND.ReadyToRun()" );
			List<string> missingReferences = new List<string>();

			// Every missing name is collected first, so a single exception reports both references
			// when both are absent.
			if( !DataReferences.ContainsKey( "INMAssembledData" ) ) missingReferences.Add( "INMAssembledData" );

			if( !DataReferences.ContainsKey( "Constants" ) ) missingReferences.Add( "Constants" );

			if( missingReferences.Count > 0 )
			{
				MissingDataReferenceException ex = new MissingDataReferenceException( "IndividualNonMandatory", missingReferences );
				log.Error( ex.Message );
				throw ex;
			}

			// A null parameters dictionary and a missing key are both handled here, before the
			// lookup below could fail.
			if( ( ModelComponentBase.parameters == null ) || ( !ModelComponentBase.parameters.ContainsKey( "firstIndNonManTourId" ) ) )
			{
				Console.WriteLine( "TourDestinationChoiceWork configuration is missing 'parameters' for firstIndNonManTourId. Include a line like e.g.: \n{0}", "parameters = {'firstIndNonManTourId': 50}" );
				throw new ModelFrameworkException( ModelFrameworkException.Subtype.Required, "Missing parameters; firstIndNonManTourId required in 'parameters' field of configuration file" );
			}

            // The value is converted with Convert.ToInt32, so e.g. 50 in the configuration makes
            // each person's tour ids start at 50.
            firstIndNonManTourId = Convert.ToInt32(ModelComponentBase.parameters["firstIndNonManTourId"]);

            return true;
		}

		/// <summary>
		/// Sets up the value vectors and alternatives once, then streams every person record from
		/// INMAssembledData into OutputINMTours.
		/// </summary>
		public override int Run()
		{
            if( !ReadyToRun() )
            {
                return -1;
            }

            var individualPersons = DataReferences["INMAssembledData"] as DbfDataReference;
            var outputTours = DataReferences["OutputINMTours"] as DbfDataReference;

            Utils.Utils utils = new Utils.Utils();

            // Vector lengths come from the first alternative's coefficient rows, so every
            // alternative's rows are expected to share those lengths, and an empty coefficient
            // list throws here.
            int numDurableConstants = ModelComponentBase.durableCoeffs[0].Length;
            double[] durableValues = utils.PrepareInitialValueVector(numDurableConstants);

            int numTransientConstants = ModelComponentBase.transientCoeffs[0].Length;
            double[] transientValues = new double[numTransientConstants];

            // Only map entries for the person data reference are kept here; values from other
            // references are not refreshed per row.
            List<ArrayToArrayMap> durableValueMaps = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, individualPersons.Name);
            List<ArrayToArrayMap> transientValueMaps = utils.GetVectorMap(ModelComponentBase.transientCoeffMap, individualPersons.Name);
 
            // copy Constants in as default
            List<ArrayToArrayMap> constantsMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, "Constants");
            // Constants fill durableValues once, from the first row of the Constants reference;
            // person-mapped values copied later overwrite their own positions only.
            foreach (ArrayToArrayMap map in constantsMap)
            {
                utils.CopyToDoubleArray(this.DataReferences["Constants"].AllData[0] as IList, durableValues, map);
            }

            // Do the initial preparation of IAlternative objects.
            alternatives = PrepareAlternativeClasses(durableValues, transientValues, sharedRecalcFlagForDurables);

            // Passed by ref to Choose, which fills it with the total that the chosen alternative's
            // utility is divided by.
            double totalUtility = 0;

            // Create the columnset for output
            var outputColumns = GetOutputColumnSet(outputTours);

            // The personId column offset is looked up once and reused for every row.
            int personIdIndex =  individualPersons.GetDataOffset( "personId" );

            try
            {
                // The finally block closes the output file even when a row throws partway through.
                outputTours.OpenFileForWriting(outputColumns);

                foreach( object row in individualPersons )
                {
                    IList personRecord = row as IList;
                    // The person id serves both as the random seed and as the personId written
                    // out, so a person's draw repeats from run to run.
                    int rowLevelSeed = Convert.ToInt32( personRecord[ personIdIndex ] );
                    // Tour ids restart for each person, e.g. with 50 configured a person with
                    // three tours gets 50, 51 and 52.
                    int rowTourId = firstIndNonManTourId;

                    bool changedInThisRow = false;
                    bool segmentationChanged = false;

                    // Get set up for Segmentation
                    #region Iterate on all segmentation definitions, checking for segmentation coefficient changes.
                    for ( int segmentIndex = 0; segmentIndex < SegmentDefinitions.Length; segmentIndex++ ) {
                        SegmentDefinition current = SegmentDefinitions[segmentIndex];
                        int segmentValue = Convert.ToInt32( personRecord[ current.Offset ] );

                        // Alternatives are only updated for a segment whose coefficients report a
                        // change for this person's segment value.
                        if( current.UpdateCurrentCoefficients( segmentValue ) )
                        {
                            for( int altIndex = 0; altIndex < alternatives.Length; altIndex++ )
                            {
                                IAlternative current_alt = alternatives[altIndex];
                                // A single alternative reporting an update is enough to force
                                // recalculation for the row.
                                if ( current.UpdateCoefficientsForAlternative( current_alt, altIndex ) ) {
                                    segmentationChanged = true;
                                }
                            }
                        }                   
                    }
                    #endregion


                    #region Copy durable values that have mapped into the durableValues array.  Do not clear the initial values.
                    foreach( ArrayToArrayMap map in durableValueMaps )
                    {
                        // Each range's result is ORed in, so one changed range marks the whole row
                        // as changed.
                        changedInThisRow |= utils.CopyArrayRange( personRecord, durableValues, map );
                    }
                    #endregion
  
                    // Set to true if any durable (household & person) characteristics have changed.

                    sharedRecalcFlagForDurables.NeedsRecalculation = ( changedInThisRow ? true : segmentationChanged );



                    #region Copy transient values that have mapped into the transientValues array.  Clear the initial values each time.
                    // Transient values are copied for every row and are not tracked for changes.
                    foreach( ArrayToArrayMap map in transientValueMaps )
                    {
                        utils.CopyToDoubleArray( personRecord, transientValues, map );
                    }
                    #endregion

                    #region Call Multinomial Logit and get the tour generation alternative, also get its probability
                    // The seed is the person id plus 9, e.g. person 1200 uses seed 1209.
                    IAlternative alt = mnLogit.Choose( alternatives, ref totalUtility, rowLevelSeed + RandomSeedDecouplerOffset );

                    double utility = alt.CalculateExponentiatedUtility();
                    // Probability of the chosen alternative, e.g. an exponentiated utility of 2.0
                    // over a total of 8.0 gives 0.25.
                    double p = utility / totalUtility;

                    // Output tours; get the tour record(s) out of tourType here:
                    int tourgenenum = Convert.ToInt32( alt.IntrinsicValue );
                    // The alternative's intrinsic value is read as a TourGenerationEnum member;
                    // the raw integer is also kept for the TourGenEnum column.
                    TourGenerationEnum tourGenEnum = (TourGenerationEnum)tourgenenum;

                    // Generate the tour records for, e.g., "ShMe" as opposed to "Sh" and "Me" individually and
                    //   ignore the "none" type; the TourGenerationEnum encodes these numbers, which are specific
                    //   to the model's specification
                    var subTours = tourGenEnum.GetSubTourArray();
                    List<int> purposeToursArray = new List<int>();
                    foreach( var item in subTours ){
                        // Each sub-tour entry is converted through its string form into a tour
                        // count; e.g. counts of 1, 1, 0, 0, 0 give totalInmTours 2.
                        purposeToursArray.Add( Convert.ToInt32( item.ToString() ) );
                    }
                    int totalInmTours = purposeToursArray.Sum();

                    // Process each purpose
                    for(int purposeIndex = 0; purposeIndex < purposeToursArray.Count; purposeIndex++ ){
                        // One record is written per tour, so a purpose with a count of 0 writes
                        // nothing, and a choice with no tours writes no rows for that person.
                        for( int countIndx = 0; countIndx < purposeToursArray[purposeIndex]; countIndx++ ){
                            var dataRecord = personRecord;
                            var dap = (DailyActivityPatternEnum)dataRecord.GetInt( individualPersons.GetDataOffset( "DAPId" ) );

                            int nOutputColumns = 0;
                            // Values are filled by position, so their order has to match the
                            // column order built in GetOutputColumnSet.
                            object[] @out = new object[ outputColumns.Count ];
                            @out[ nOutputColumns++ ] = rowLevelSeed;  // personId
                            @out[ nOutputColumns++ ] = rowTourId++;  // tourId
                            // Purpose index is mapped to its OutingPurposes value and offset by
                            // 1024; an index beyond 4 would throw KeyNotFoundException.
                            @out[ nOutputColumns++ ] = (int)indexToTourPurpose[purposeIndex] + 1024;  // tourType 
                            @out[ nOutputColumns++ ] = Convert.ToInt32( dataRecord[ individualPersons.GetDataOffset( "homeZnId" ) ] );  // homeZnId
                            @out[ nOutputColumns++ ] = totalInmTours;  // nINMTours, same for all
                            // All tours adds this model's tours to the tours implied by the
                            // person's daily activity pattern.
                            @out[ nOutputColumns++ ] = totalInmTours + dap.NumberOfDapTours();  // nAllTours
                            @out[ nOutputColumns++ ] = dataRecord.GetInt( individualPersons.GetDataOffset( "adult1Kids" ) ); //adult1kids
                            @out[ nOutputColumns++ ] = tourgenenum;  // TourGenEnum
                            @out[ nOutputColumns++ ] = dataRecord.GetInt( individualPersons.GetDataOffset( "ptypeDAP" )); // ptypeDAP
                            // The probability is floored at 0.0001, e.g. 0.00002 is written as
                            // 0.0001.
                            @out[ nOutputColumns++ ] = System.Math.Max( p, 0.0001 ); // the probability
                            outputTours.WriteRecord( @out );
                        }
                   }
                    #endregion
                }
            }
            finally
            {
                outputTours.CloseFile();
            }


            return 0;
		}

        /**
         * returns: the columnset
         */
        private List<DbfDataReference.ColumnDefinition> GetOutputColumnSet(DbfDataReference outputPersons )
		{
			// Column widths bound the values: tourId fits two digits and nINMTours one, while p
			// keeps 8 decimals in 10 characters.
			return new List<DbfDataReference.ColumnDefinition>
			{
				new DbfDataReference.ColumnDefinition( "personId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 10, 0 ),
				new DbfDataReference.ColumnDefinition( "tourId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 2, 0 ),
				new DbfDataReference.ColumnDefinition( "tourType", DbfDataReference.ColumnDefinition.DbfDataType.Number, 4, 0 ),
				new DbfDataReference.ColumnDefinition( "homeZnId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 4, 0 ),
				new DbfDataReference.ColumnDefinition( "nINMTours", DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0 ),
				new DbfDataReference.ColumnDefinition( "nTours", DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0 ),
				new DbfDataReference.ColumnDefinition( "adult1Kids", DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0 ),
				new DbfDataReference.ColumnDefinition( "TourGenEnum", DbfDataReference.ColumnDefinition.DbfDataType.Number, 2, 0 ),
				new DbfDataReference.ColumnDefinition( "ptypeDAP", DbfDataReference.ColumnDefinition.DbfDataType.Number, 2, 0 ),
				new DbfDataReference.ColumnDefinition( "p", DbfDataReference.ColumnDefinition.DbfDataType.Number, 10, 8 )
			};
		}

		/// <summary>
		/// Builds one Alternative per configured intrinsic value; index alt also selects that
		/// alternative's constant and coefficient rows, so those arrays need at least as many
		/// entries.
		/// </summary>
		private IAlternative[] PrepareAlternativeClasses( double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag )
		{
            Utils.Utils utils = new Utils.Utils();

			object[] altIntrinsicValues = ModelComponentBase.altIntrinsicValues;
			IAlternative[] altClasses = new IAlternative[altIntrinsicValues.Length];

			for ( int alt = 0; alt < altIntrinsicValues.Length; alt++ )
			{
				altClasses[alt] = new Alternative( altIntrinsicValues[alt], ModelComponentBase.altSpecificConsts[alt], durableValues, mutableValues,
					ModelComponentBase.durableCoeffs[alt], ModelComponentBase.transientCoeffs[alt], durablesRecalcFlag );
			}
			return altClasses;
		}
	}

	/// <summary>
	/// Submodel that makes one logit choice per Run from the first row of each mapped data
	/// reference, and exposes it through Choice.
	/// </summary>
	public class FullyJointTourSubmodelParticipation : ModelComponent, ISubmodel, ISegmented
	{
		public IAlternative[] alternatives;
		/// <summary>
		/// Keyed by data reference name; each entry holds the ranges copied from that reference
		/// into durableValues.
		/// </summary>
		public Dictionary<string, List<ArrayToArrayMap>> DurableValueMaps { get; set; }
		public Dictionary<string, List<ArrayToArrayMap>> TransientValueMaps { get; set; }

		private double[] durableValues;
		private double[] transientValues;
		private MultinomialLogit mnl;
		private RecalculationFlag flag;
		private Utils.Utils utils;

		public FullyJointTourSubmodelParticipation( IMonteCarlo monteCarlo, ModelComponentBase mcBase )
			: base( monteCarlo, mcBase )
		{
			utils = new Utils.Utils();
			mnl = new MultinomialLogit( monteCarlo );
			DurableValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
			TransientValueMaps = new Dictionary<string, List<ArrayToArrayMap>>();
		}

        /// <summary>
        /// Added to randomIndexForChoose.Value when choosing, so this submodel's seed differs from
        /// one built on the same base with another offset, such as 9 in IndNonMND.
        /// </summary>
        int RandomSeedDecouplerOffset = 8;

		/// <summary>
		/// Must run once before Run: it fills the value maps and allocates the arrays and
		/// alternatives; a second call would throw ArgumentException from Dictionary.Add on
		/// duplicate names.
		/// </summary>
		public void PrepareModel()
		{
			//copy references into value-maps for reset phase
				if( ModelComponentBase.durableCoeffMap != null )
				{
					foreach ( string dataReferenceName in ModelComponentBase.durableCoeffMap.Keys )
					{
						DurableValueMaps.Add( dataReferenceName, utils.GetVectorMap( ModelComponentBase.durableCoeffMap, dataReferenceName ) );
					}
				}

				if( ModelComponentBase.transientCoeffMap != null )
				{
					foreach ( string dataReferenceName in ModelComponentBase.transientCoeffMap.Keys )
					{
						TransientValueMaps.Add( dataReferenceName, utils.GetVectorMap( ModelComponentBase.transientCoeffMap, dataReferenceName ) );
					}
				}
		
		   
			// Unlike IndNonMND, these arrays start zero-filled and only get values during Run.
			durableValues = new double[ModelComponentBase.durableCoeffs[0].Length];
			transientValues = new double[ModelComponentBase.transientCoeffs[0].Length];

			flag = new RecalculationFlag();
			alternatives = PrepareAlternativeClasses( durableValues, transientValues, flag );
		}

		public override int Run()
		{
			//indicates if any segments have changed
			bool needsRecalculation = this.UpdateSegmentations( alternatives );

			IDataReference dataReference;
			//reassign values containers for active data references
			foreach ( string drString in DurableValueMaps.Keys )
			{
				dataReference = DataReferences[drString];
				// Null references are skipped, leaving their previous values in durableValues.
				if( dataReference != null )
				{
					// Only the first row of the reference is read.
					foreach ( ArrayToArrayMap valueRange in DurableValueMaps[drString] )
					{
						//if any changes occur between durable values and code mapping, need to re-calc
						needsRecalculation |= utils.CopyArrayRange( dataReference.AllData[0] as IList, durableValues, valueRange );
					}
				}
			}

				IDataReference transientDataReference;
				foreach ( string drString in TransientValueMaps.Keys )
				{
					transientDataReference = DataReferences[drString];
					if( transientDataReference != null )
					{
						// The copy result is ignored here; transient values carry no change
						// tracking.
						foreach ( ArrayToArrayMap valueRange in TransientValueMaps[drString] )
						{
							//transient values always re-calc
							utils.CopyArrayRange( transientDataReference.AllData[0] as IList, transientValues, valueRange );
						}
					}
				}

			// Set only after all copies are done, so the flag covers both segment and durable
			// changes before Choose runs.
			flag.NeedsRecalculation = needsRecalculation;

			IAlternative choice = mnl.Choose( alternatives, randomIndexForChoose.Value + RandomSeedDecouplerOffset );

			// Holds the chosen alternative's intrinsic value for the caller after Run returns 0.
			Choice = choice.IntrinsicValue;

			return 0;
		}
		/// <summary>
		/// Same construction as in IndNonMND: one Alternative per intrinsic value, all sharing the
		/// given arrays and flag.
		/// </summary>
		private IAlternative[] PrepareAlternativeClasses( double[] durableValues, double[] mutableValues, RecalculationFlag durablesRecalcFlag )
		{
            Utils.Utils utils = new Utils.Utils();

			object[] altIntrinsicValues = ModelComponentBase.altIntrinsicValues;
			IAlternative[] altClasses = new IAlternative[altIntrinsicValues.Length];

			for ( int alt = 0; alt < altIntrinsicValues.Length; alt++ )
			{
				altClasses[alt] = new Alternative( altIntrinsicValues[alt], ModelComponentBase.altSpecificConsts[alt], durableValues, mutableValues,
					ModelComponentBase.durableCoeffs[alt], ModelComponentBase.transientCoeffs[alt], durablesRecalcFlag );
			}
			return altClasses;
		}

		/// <summary>
		/// Null until the first Run; only this class or a subclass can set it.
		/// </summary>
		public object Choice { get; protected set; }

		#region ISegmented Members
		public SegmentDefinition[] SegmentDefinitions { get; set; }
		#endregion
	}
}
