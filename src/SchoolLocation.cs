/*
 * Assigns each person a school zone by sampling a segmented location-choice model, then writes one
 * row per person and a summary of the choices. Run first calls ReadyToRun, which checks the input
 * field names, reads the required split parameter and looks up column offsets. It then walks the
 * persons in input order and fills one shared zone-by-coefficient matrix with mode-choice logsums,
 * distance, transit, home-zone and sibling terms before each choice. Household rows are looked up
 * only when the household id changes, so persons must be grouped by household in the same order as
 * the household table. Each counted choice adds to a per-zone tally, which lowers the transient
 * value of a zone as it fills toward its enrolment bound.
 */
using ModelFramework;
using ModelFramework.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Utils;


namespace ModelComponent
{
public class SchoolLocation:ModelComponent,ISizeFunctionConsumer,ISegmented,ILogsumUser
{
	public IDataReference Households{get;set;}
	public IDataReference Persons{get;set;}
	public IDataReference Zones{get;set;}
	public IDataReference NCarsFromAA{get;set;}
	
	public DbfDataReference OutputSchoolLocation{ get;set;}
	public IOutputDataReference OutputSchoolLocationStats{get;set;}

	public MatrixReaderDataReference TransitAccessMatrix{get;set;}
	public MatrixReaderDataReference DistanceMatrixOD{get;set;}
	
	public SizeFunction SizeFunction 
	{
		// The base-typed property and the segmented field share one backing value, so setting
		// either way leaves the run with the same object.
		get{return sizeFunctionWithSegmentation;} 
		set
		{
			// Anything other than the segmented subtype is rejected here, because Run calls
			// segment-specific members on the field.
			if (!(value is SizeFunctionWithSegmentation))
				throw new ArgumentException("School Location component uses a SizeFunctionWithSegmentation, but a SizeFunction was supplied","SizeFunction");
			sizeFunctionWithSegmentation=value as SizeFunctionWithSegmentation;
		}
	}
	private SizeFunctionWithSegmentation sizeFunctionWithSegmentation;
	
	public SegmentDefinition[] SegmentDefinitions{ get; set; }

	public TourModeChoiceLogit TourModeChoiceLogsum{ get; set; }
	private SchoolLocationTourModeChoiceLogsum Logsum
	{
		// This is an "as" cast, so a logsum model of another type gives null here and the first
		// offset lookup in ReadyToRun then throws a NullReferenceException.
		get {return TourModeChoiceLogsum as SchoolLocationTourModeChoiceLogsum;}
	}
	
	private List<ArrayToArrayMap> ZonesSizeFunctionDurableCoeffMap{ get; set; }
	private List<ArrayToArrayMap> ZonesSizeFunctionTransientCoeffMap{ get; set; }
	private List<ArrayToArrayMap> DistanceMatrixODDurableCoeffMap { get; set; }

	/// <summary>
	/// Used both as the floor of the enrolment scale and, through its log, as the transient value
	/// of zones with no enrolment; the constructor can override it.
	/// </summary>
	private double ZeroTolerance = 1e-9;
	/// <summary>
	/// Multiplies a zone's enrolment to get the count at which its scale reaches the ZeroTolerance
	/// floor; 1.2 lets a zone take 20% more pupils than enrolled.
	/// </summary>
	private double TotEnrollUpperBoundScale = 1.2;

	/// <summary>
	/// Overwritten in the constructor with the zone count from the base; it sizes every per-zone
	/// array in Run.
	/// </summary>
	private readonly int NZONES = int.MaxValue;
	/// <summary>
	/// Replaced in ReadyToRun by the required configuration value; MdPmSplitAlts then holds the
	/// weights of the two departure times.
	/// </summary>
	protected double MdPmSplitThreshold = 0.54;	
	protected double[] MdPmSplitAlts;
	private Utils.Utils utils = new Utils.Utils();

	/// <summary>
	/// Each key must match the name of a public property on this class, because
	/// ValidateExpectedInputFields reads the properties by reflection.
	/// </summary>
	private Dictionary<string, string[]> ExpectedDataNames = new Dictionary<string, string[]>
	{
		{ "Households", new string[] {"hhid", "hhzon", "hhinc5s", "nKidsGT2", "numWorkers", "hstud" } },
		{ "Persons", new string[] {"personid", "hhid", "hhzon", "ctype", "ptype2", "gender", "age" } },
		{ "Zones", new string[] {"zoneId", "k12_emp", "col_emp", "off_emp", "households", "tw_acc", "k12_enrol" } },
		{ "NCarsFromAA", new string[] {"hhid", "nCars", "noCarsInHh" } },
	};
	
	/// <summary>
	/// These column offsets stay -1 until ReadyToRun resolves them, so none of them may be used
	/// before that call.
	/// </summary>
	private int col_person_id = -1;
	private int col_person_hhid = -1;
	private int col_person_hhzon = -1;
	private int col_person_ctype = -1;
	private int col_person_age = -1;
	private int col_zones_k12_enrol = -1;
	private int col_zones_tw_acc = -1;
	
	private int col_logsum_householdModeled_nCars = -1;
	private int col_logsum_householdModeled_noCarsInHh = -1;
	private int col_logsum_derivedDurableValues_numMSRht1 = -1;
	private int col_logsum_derivedDurableValues_numMSRht2 = -1;
	private int col_logsum_derivedDurableValues_numMSRht12 = -1;
	private int col_logsum_derivedDurableValues_stopsExist = -1;
	private int col_logsum_derivedDurableValues_universityTour = -1;
	private int col_logsum_tour_tourPurp = -1;
	private int col_logsum_tour_arrival = -1;
	private int col_logsum_tour_departure = -1;
	
	private int col_logsum_halfTour_nMeal = -1;
	private int col_logsum_halfTour_nPerBus = -1;
	private int col_logsum_halfTour_nSocial = -1;
	private int col_logsum_halfTour_nEscort = -1;
	private int col_logsum_halfTour_nSchEsc = -1;
	private int col_logsum_halfTour_nWork = -1;
	private int col_logsum_halfTour_nShop = -1;
	private int col_logsum_halfTour_nSchool = -1;
	private int col_logsum_halfTour_nUniver = -1;
	

	public SchoolLocation(IMonteCarlo monteCarlo,ModelComponentBase modelComponentBase):base(monteCarlo,modelComponentBase)
	{
		NZONES = modelComponentBase.numberOfZones;
		if( modelComponentBase.parameters != null )
		{
			if (modelComponentBase.parameters.ContainsKey("ZeroTolerance"))
			{
				// Optional settings are read with double.Parse on the string form, so a value that
				// is not a number throws here and stops construction.
				ZeroTolerance = double.Parse(modelComponentBase.parameters["ZeroTolerance"].ToString());
			}
			if (modelComponentBase.parameters.ContainsKey("TotEnrollUpperBoundScale"))
			{
				TotEnrollUpperBoundScale = double.Parse(modelComponentBase.parameters["TotEnrollUpperBoundScale"].ToString());
			}
		}
	}
	public bool ReadyToRun()
	{
		List<string> errors;
		// Every mismatch is printed before returning false, and Run turns that false into a -1
		// return.
		if (! ValidateExpectedInputFields(ExpectedDataNames, this, out errors))
		{
			errors.ForEach(Console.WriteLine);
			return false;
		}
		// Unlike the optional settings, this parameter is required, and a missing one throws
		// instead of returning false.
		if(this.ModelComponentBase.parameters == null || !this.ModelComponentBase.parameters.ContainsKey("MdPmSplitThreshold"))
		{
			Console.WriteLine("SchoolLocation configuration is missing 'parameters' entry for MdPmSplitThreshold. Include a line like e.g.: \n{0}", "parameters = {'MdPmSplitThreshold': 0.5}");
			throw new ModelFrameworkException(ModelFrameworkException.Subtype.MissingParameters, "Missing parameters; MdPmSplitThreshold required in 'parameters' field of configuration file");
		}
		// A direct cast, so the stored value must already be a boxed double; an integer such as 1
		// would fail the cast.
		this.MdPmSplitThreshold = (double)this.ModelComponentBase.parameters["MdPmSplitThreshold"];
		// Weights for the two departure times; for example, 0.54 gives {0.54, 0.46}.
		this.MdPmSplitAlts = new double[]{this.MdPmSplitThreshold, 1-this.MdPmSplitThreshold};
		
		ZonesSizeFunctionDurableCoeffMap = utils.GetVectorMap(ModelComponentBase.sizeFunctionDurableCoeffMap, Zones.Name);
		ZonesSizeFunctionTransientCoeffMap = utils.GetVectorMap(ModelComponentBase.sizeFunctionTransientCoeffMap, Zones.Name);
		DistanceMatrixODDurableCoeffMap = utils.GetVectorMap(ModelComponentBase.durableCoeffMap, DistanceMatrixOD.Name);
		col_person_id = Persons.GetDataOffset("personId");
		col_person_hhid = Persons.GetDataOffset("hhid");
		col_person_hhzon = Persons.GetDataOffset("hhzon");
		col_person_ctype = Persons.GetDataOffset("ctype");
		col_person_age = Persons.GetDataOffset("age");
		col_zones_k12_enrol = Zones.GetDataOffset("k12_enrol");
		col_zones_tw_acc = Zones.GetDataOffset("tw_acc");
		col_logsum_householdModeled_nCars = Logsum.HouseholdModeledData.GetDataOffset("nCars");
		col_logsum_householdModeled_noCarsInHh = Logsum.HouseholdModeledData.GetDataOffset("noCarsInHH");
		col_logsum_derivedDurableValues_numMSRht1 = Logsum.DerivedDurableValues.GetDataOffset("numMSRht1");
		col_logsum_derivedDurableValues_numMSRht2 = Logsum.DerivedDurableValues.GetDataOffset("numMSRht2");
		col_logsum_derivedDurableValues_numMSRht12 = Logsum.DerivedDurableValues.GetDataOffset("numMSRht12");
		col_logsum_derivedDurableValues_stopsExist = Logsum.DerivedDurableValues.GetDataOffset("stopsExist");
		col_logsum_derivedDurableValues_universityTour = Logsum.DerivedDurableValues.GetDataOffset("universityTour");
		col_logsum_tour_tourPurp = Logsum.Tours.GetDataOffset("tourPurp");
		col_logsum_tour_arrival = Logsum.Tours.GetDataOffset("arrival");
		col_logsum_tour_departure = Logsum.Tours.GetDataOffset("departure");
		
		col_logsum_halfTour_nMeal = Logsum.HalfTour1.GetDataOffset("nMeal");
		col_logsum_halfTour_nPerBus = Logsum.HalfTour1.GetDataOffset("nPerBus");
		col_logsum_halfTour_nSocial = Logsum.HalfTour1.GetDataOffset("nSocial");
		col_logsum_halfTour_nEscort = Logsum.HalfTour1.GetDataOffset("nEscort");
		col_logsum_halfTour_nSchEsc = Logsum.HalfTour1.GetDataOffset("nSchEsc");
		col_logsum_halfTour_nWork = Logsum.HalfTour1.GetDataOffset("nWork");
		col_logsum_halfTour_nShop = Logsum.HalfTour1.GetDataOffset("nShop");
		col_logsum_halfTour_nSchool = Logsum.HalfTour1.GetDataOffset("nSchool");
		col_logsum_halfTour_nUniver = Logsum.HalfTour1.GetDataOffset("nUniver");
		return true;
	}
	public override int Run()
	{
		DateTime start = DateTime.Now;
		Console.WriteLine("School Location Run method starting {0}",start);

		if(!ReadyToRun())
		{
			return -1;
		}

		TourModeChoiceLogsum.Initialize();
		LocationChoiceSummary lcs = new LocationChoiceSummary();
		
		this.SizeFunction.InitializeDurableLocationValues(Zones, ZonesSizeFunctionDurableCoeffMap);
		// The alternative range is taken from the first and last intrinsic values. The generator
		// seed is the clock ticks masked to a non-negative 31-bit int.
		LocationAlternativeSetWithSegmentation lasWithSeg = new LocationAlternativeSetWithSegmentation(Convert.ToInt32(ModelComponentBase.altIntrinsicValues[0]), Convert.ToInt32(ModelComponentBase.altIntrinsicValues[ModelComponentBase.altIntrinsicValues.Length - 1]), ModelComponentBase.durableCoeffs[0], ModelComponentBase.transientCoeffs[0], sizeFunctionWithSegmentation, new MonteCarloRandomGenerator(Convert.ToInt32(DateTime.Now.Ticks & 0x7fffffff)), SegmentDefinitions);
		// When the concrete MonteCarlo type is in use, its reproducible generator replaces the
		// clock-seeded one, so reruns can repeat the same choices.
		if (MonteCarlo is MonteCarlo) lasWithSeg.ReproducibleRandom = ((MonteCarlo) MonteCarlo).reproRandom;

		IList ncarsHhid = NCarsFromAA.AllData;
		Dictionary<Int32,IList> ncarsByHhid = new Dictionary<int, IList>(ncarsHhid.Count);
		foreach( object o in ncarsHhid)
		{
			IList rec = o as IList;
			// Keyed by the first column; Dictionary.Add throws if two records share a household
			// id.
			ncarsByHhid.Add(Convert.ToInt32(rec[0]), rec);
		}
		
		double[] tourData;
		double[,] locationValues = new double[NZONES, lasWithSeg.LocationCoefficientsLength];
		double[,] transientValues = new double[NZONES, lasWithSeg.TransientCoefficientsLength];
		
		double[] totalEnrollLimitScales = new double[NZONES];
		double log_ZeroToleranceLogsScale = Math.Log(ZeroTolerance);
		
		// Zones with no K-12 enrolment start with log(ZeroTolerance) in transient column 0; with
		// 1e-9 that is about -20.7, which all but removes them as choices.
		for(int i = 0;i<NZONES;++i)
		{
			IList record = Zones.AllData[i] as IList;
			double k12_enrol = record.GetDouble(col_zones_k12_enrol);
			if (k12_enrol == 0)
			{
				transientValues[i, 0] = log_ZeroToleranceLogsScale;
			}
		}

		tourData = SimulateStaticTourData();
		
		int?[] householdOffset = Logsum.HouseholdBaseData.MapDestinationColumnsFromSource(Households);
		int?[] householdModeledOffset = Logsum.HouseholdModeledData.MapDestinationColumnsFromSource(NCarsFromAA);
		int?[] personOffsets = Logsum.Persons.MapDestinationColumnsFromSource(Persons);
		int?[] tourOffsets = ConstructMapFromSimulatedTourDataToLogsumTourData();
		
		// Both half-tour rows stay constant for the whole run, so they are copied into the logsum
		// model once before the person loop. Only the second row has its meal count set to 1.
		double[] tmpHalfTour = new double[Logsum.HalfTour1.GetRowLength()];
		double[] tmpHalfTour2 = new double[Logsum.HalfTour2.GetRowLength()];
		tmpHalfTour2[col_logsum_halfTour_nMeal]=1;
		int?[] halfTourOffsets = ConstructMapFromSimulatedHalfTourDataToLogsumHalfTourData();
		Logsum.HalfTour1.CopyMappedDataFromSource(0, halfTourOffsets, tmpHalfTour);
		Logsum.HalfTour2.CopyMappedDataFromSource(0, halfTourOffsets, tmpHalfTour2);
		
		DbfDataReference.ColumnDefinition columnDefOut;
		List<DbfDataReference.ColumnDefinition> columnDefinitionsOut = new List<DbfDataReference.ColumnDefinition>();
		columnDefOut = new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 10, 0); columnDefinitionsOut.Add(columnDefOut);
		columnDefOut = new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 4, 0); columnDefinitionsOut.Add(columnDefOut);
		columnDefOut = new DbfDataReference.ColumnDefinition("schZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Number, 4, 0); columnDefinitionsOut.Add(columnDefOut);
		
		double[] od = null;
		
		int lastHhid = int.MinValue;
		int householdDataIndex = 0;
		
		int lastAge = int.MinValue;
		int lastTour2Zone = int.MinValue;
		int lastTour1Zone = int.MinValue;
		int lastHomeZone = int.MinValue;
		
		// Holds the household row count and bounds the household scan below.
		int personCount = Households.AllData.Count;
		
		using(OutputSchoolLocation)
		{
			OutputSchoolLocation.OpenFileForWriting(columnDefinitionsOut);
			List<int> locationChoices = new List<int>();
			
			IEnumerator enumerator = ((IEnumerable)Persons).GetEnumerator();
			while(enumerator.MoveNext())
			{
				IList personRecord = enumerator.Current as IList;
				int personid = Convert.ToInt32(personRecord[col_person_id]);
				
				sizeFunctionWithSegmentation.SetCurrentSegmentationValue("Persons", personRecord, false);

				// Index 0, drawn with the threshold weight, picks Slot24 as departure, otherwise
				// Slot29. The draw is keyed by person id, so the static tour row changes only in
				// this column.
				tourData[col_logsum_tour_departure]  = MonteCarlo.ChooseAmongWeightedAlternatives(MdPmSplitAlts, 1.0, personid) == 0 ? TimeSlot.Slot24.ToMidnightBased24HrTime() : TimeSlot.Slot29.ToMidnightBased24HrTime();

				Logsum.Tours.CopyMappedDataFromSource(0, tourOffsets, tourData);
				
				lasWithSeg.SetCurrentSegmentationValue("Persons", personRecord, false);

				Logsum.Persons.CopyMappedDataFromSource(0, personOffsets, personRecord);
				
				// figure out household
				int hhid = Convert.ToInt32(personRecord[col_person_hhid]);
				// update household data if hh id has changed

				if (lastHhid != hhid)
				{
					// A new household clears the sibling memory, so the first child of a household
					// gets no sibling terms.
					lastAge = int.MinValue;
					lastTour2Zone = int.MinValue;
					lastTour1Zone = int.MinValue;

					// The dictionary indexer throws KeyNotFoundException if the car-ownership data
					// has no row for this household.
					lasWithSeg.SetCurrentSegmentationValue("NCarsFromAA", ncarsByHhid[hhid], false);
					// The scan only moves forward from the last match, so households must appear
					// in the same order as their persons. An id that is never found runs to the
					// end and throws.
					while (Convert.ToInt32((Households.AllData[householdDataIndex] as IList)[0]) != hhid)
					{
						householdDataIndex++;
						if (householdDataIndex >= personCount)
						{
							throw new ModelFrameworkException(ModelFrameworkException.Subtype.InvalidData, String.Format("Households data is sorted improperly or does not contain household ID {0}", hhid));
						}
						if (householdDataIndex % 10000 == 0)
						{
							Console.WriteLine("*");
						}
						else if (householdDataIndex % 1000 == 0)
						{
							Console.Write("*");
						}
						else if (householdDataIndex % 100 == 0)
						{
							Console.Write(".");
						}
					}

					Logsum.HouseholdBaseData.CopyMappedDataFromSource(0, householdOffset, Households.AllData[householdDataIndex] as IList);
					Logsum.HouseholdModeledData.CopyMappedDataFromSource(0, householdModeledOffset, ncarsByHhid[hhid]);
				}

				int tazzero = Convert.ToInt32(personRecord[col_person_hhzon]);
				int tazindex = tazzero - 1;

				// Logsums are recomputed for every person, because the person, household and
				// departure inputs copied above can differ each time.
				double[] tmpVector = TourModeChoiceLogsum.ComputeLogsums(1, NZONES);

				for(int zoneidi=0; zoneidi<NZONES; zoneidi++)
				{
					locationValues[zoneidi, 0] = tmpVector[zoneidi];
				}

				// Distance, transit and home-zone terms depend only on the home zone, so they are
				// rebuilt only when it differs from the previous person's.
				if (lastHomeZone != tazzero)
				{
					sizeFunctionWithSegmentation.SetCurrentSegmentationValue("Zones", (IList)Zones.AllData[tazindex], false);

					IList zonesRecord = Zones.AllData[tazindex] as IList;
					bool transitAccess = Convert.ToInt32(zonesRecord[col_zones_tw_acc]) != 0;
					// The distance matrix row is looked up by the 1-based zone id, while the
					// arrays it fills are 0-based.
					od = DistanceMatrixOD[tazzero];

					for(int destinationZone=0; destinationZone<NZONES; destinationZone++) 
					{
						// Columns 1 and 2 both get log(1 + 2 × distance); for example, a distance
						// of 5 gives ln 11 ≈ 2.40.
						locationValues[destinationZone,2] = 
						locationValues[destinationZone,1] = Math.Log(1 + 2 * od[destinationZone]);

						bool transitAccessDestZone = Convert.ToInt32((Zones.AllData[destinationZone] as IList)[col_zones_tw_acc]) != 0;
						// Column 4 is 1 only when both the home zone and the destination zone have
						// transit access.
						locationValues[destinationZone,4] = transitAccess && transitAccessDestZone ? 1:0;
					}

					// Column 3 marks the home zone. The old home zone's dummy is cleared first, so
					// at most one zone carries it.
					if (lastHomeZone != int.MinValue)
					{
						locationValues[lastHomeZone-1,3] = 0;
					}
					
					locationValues[tazindex,3] = 1;
				}

				// The child type is stored as "age" and compared with the previous child in the
				// same household.
				int age = Convert.ToInt32(personRecord[col_person_ctype]);
				bool childTypeSame = lastAge == age;
				bool childTypeWithinOne = Math.Abs(age - lastAge) == 1;
				
				// The sibling columns set for the previous person are cleared first, so they never
				// carry over to a child without those siblings.
				bool sibling_values_changed = ResetSiblingValueRelatedLocationValuesChangedInPreviousLoop(locationValues, locationChoices);
				sibling_values_changed |= SetNewSiblingRelatedLocationValues(locationValues, lastTour1Zone, childTypeSame, childTypeWithinOne, lastTour2Zone, locationChoices);

				// if the home zone or sibling location values are changing...
				SizeFunction.TransientValues = null;
				if ((lastHomeZone != tazzero) || sibling_values_changed)
				{
					lasWithSeg.LocationValues = locationValues;
					lasWithSeg.TransientValues = transientValues;
				}

				// The choice is a 1-based zone id; choiceindex converts it for the per-zone
				// arrays.
				int choice = lasWithSeg.Choose(personid);
				
				int choiceindex = choice - 1;
				
				// The row is sized from the output header, and only its first three fields are
				// filled.
				object[] record = new object[OutputSchoolLocation.Header.Count];
				record[0] = personid;
				record[1] = tazzero;
				record[2] = choice;
				
				// Persons with child type 1 skip the enrolment tally and the summary statistics,
				// so they never push zones toward their bound.
				if (age != 1)
				{
					double tourtotal = ++totalEnrollLimitScales[choiceindex];
					IList zonesRecord = Zones.AllData[choiceindex] as IList;
					double tot_school_enrol = zonesRecord.GetDouble(col_zones_k12_enrol);
					double tot_school_enrol_scale = ZeroTolerance;
					if (tot_school_enrol > 0)
					{
						// Scale = (1.2E − n) / 1.2E with floor ZeroTolerance. For E = 100 and n =
						// 30 it is 90/120 = 0.75, so the next transient value is ln 0.75 ≈ −0.29.
						// At n ≥ 120 it reaches the floor.
						tot_school_enrol_scale = Math.Max(ZeroTolerance, (TotEnrollUpperBoundScale * tot_school_enrol - tourtotal) / (TotEnrollUpperBoundScale * tot_school_enrol));
					}
					transientValues[choiceindex, 0] = Math.Log(tot_school_enrol_scale);

					lcs.AddStat(tazzero, choice, od[choiceindex]);
				}
				
				OutputSchoolLocation.WriteRecord(record);

				// record lasts
				lastAge = age;
				// The two previous choices shift down one place. The next child sees the last
				// choice as previousChildSchoolZone and the one before it as
				// secondYoungerChildSchoolZone.
				lastTour2Zone = lastTour1Zone;
				lastTour1Zone = choice;
				lastHhid = hhid;
				lastHomeZone = tazzero;
			}
			
			TimeSpan span = DateTime.Now - start;
			Console.WriteLine("School Location data generation finished= {0} hr {1} min {2} sec", span.Hours, span.Minutes, span.Seconds);
			Console.WriteLine("Saving data...");
			span = DateTime.Now - start;
			Console.WriteLine("School Location run time = {0} hr {1} min {2} sec", span.Hours, span.Minutes, span.Seconds);

		}
		
		// Runs after the using block has disposed the output file, with the statistics collected
		// for counted persons only.
		lcs.WriteSummary(OutputSchoolLocationStats);
		return 0;
	}
	
	/// <summary>
	/// Synthesizes static tour data for a school tour with a fixed arrival time.
	/// </summary>
	/// <returns>Column array of synthesized LogSum Tour data</returns>
	private double[] SimulateStaticTourData()
	{
		double[] tmpTour = new double[Logsum.Tours.GetRowLength()];
		tmpTour[col_logsum_tour_tourPurp]=1; // school
		tmpTour[col_logsum_tour_arrival]=TimeSlot.Slot9.ToMidnightBased24HrTime(); //departArriveTime time-of-day index
		return tmpTour;
	}
	private int?[] ConstructMapFromSimulatedTourDataToLogsumTourData()
	{
		// Lists the three Tours columns in a fixed order; Run passes this list with the full tour
		// row to CopyMappedDataFromSource for each person.
		int?[] offsets = 
		{
			col_logsum_tour_tourPurp,
			col_logsum_tour_arrival,
			col_logsum_tour_departure
		};
		return offsets;
	}
	private int?[] ConstructMapFromSimulatedHalfTourDataToLogsumHalfTourData()
	{
		// The offsets are resolved from HalfTour1 but also used to copy into HalfTour2, so both
		// tables must share these column positions.
		int?[] offsets = 
		{
			col_logsum_halfTour_nMeal,
			col_logsum_halfTour_nPerBus,
			col_logsum_halfTour_nSocial,
			col_logsum_halfTour_nEscort,
			col_logsum_halfTour_nSchEsc,
			col_logsum_halfTour_nWork,
			col_logsum_halfTour_nShop,
			col_logsum_halfTour_nSchool,
			col_logsum_halfTour_nUniver
		};
		return offsets;
	}

	/// <summary>
	/// Zone arguments are 1-based choices, with int.MinValue meaning "none yet". Every zone it
	/// marks is added to the list, so the next reset can clear it.
	/// </summary>
	private bool SetNewSiblingRelatedLocationValues(double[,] locationValues, int previousChildSchoolZone, bool childTypeSame, bool childTypeWithinOne, int secondYoungerChildSchoolZone, List<int> changedLocationValueZonesZeroBased)
	{
		bool sibling_values_changed = false;
		
		if (previousChildSchoolZone != int.MinValue)
		{
			sibling_values_changed = true;
			changedLocationValueZonesZeroBased.Add(previousChildSchoolZone - 1);
			// Column 7 marks the previous child's school zone. Column 5 is added when the child
			// type is the same, and column 6 when it differs by exactly one.
			locationValues[previousChildSchoolZone - 1, 7] = 1;
			// only set additional sibling dummies if chosing/using the same zone
			if (childTypeSame)
			{
				locationValues[previousChildSchoolZone - 1, 5] = 1;
			}
			else if (childTypeWithinOne)
			{
				locationValues[previousChildSchoolZone - 1, 6] = 1;
			}
		}
		
		if (secondYoungerChildSchoolZone != int.MinValue)
		{
			// only set additional sibling dummies if chosing/using the same zone
			if (childTypeWithinOne)
			{
				sibling_values_changed = true;
				locationValues[secondYoungerChildSchoolZone - 1, 8] = 1;
				changedLocationValueZonesZeroBased.Add(secondYoungerChildSchoolZone - 1);
			}
		}
		
		return sibling_values_changed;
	}
	/// <summary>
	/// Resets the sibling indicators (indices 5 to 8 of the location values array)
	/// </summary>
	private bool ResetSiblingValueRelatedLocationValuesChangedInPreviousLoop(double[,] locationValues, List<int> zonesZeroBasedWithSiblingLocationValues)
	{
		// Reports whether anything was cleared, so Run knows that the sibling columns changed even
		// when nothing new is set.
		bool sibling_values_reset = zonesZeroBasedWithSiblingLocationValues.Count > 0;
		
		foreach(int indexZeroBased in zonesZeroBasedWithSiblingLocationValues)
		{
			locationValues[indexZeroBased, 5] = 0;
			locationValues[indexZeroBased, 6] = 0;
			locationValues[indexZeroBased, 7] = 0;
			locationValues[indexZeroBased, 8] = 0;
		}
		// The list is emptied here, and SetNewSiblingRelatedLocationValues fills it again with the
		// zones it marks.
		zonesZeroBasedWithSiblingLocationValues.Clear();
		return sibling_values_reset;
	}


	/// <summary>
	/// For each key, reads the property of that name by reflection and compares its data names to
	/// the expected list, ignoring case. A missing property or a null reference makes this throw.
	/// The errors are gathered for the caller to print.
	/// </summary>
	private bool ValidateExpectedInputFields(Dictionary<string, string[]> expectedDataNamesByDataRef, ModelComponent component, out List<string> errors)
	{
		errors = new List<string>();
		bool isValid = true;

		Utils.Utils utils = new Utils.Utils();

		foreach (string drName in expectedDataNamesByDataRef.Keys)
		{
			Type componentType = component.GetType();
			PropertyInfo dataRefProperty = componentType.GetProperty(drName); // Reflection
			IDataReference dataRef = dataRefProperty.GetValue(component, null) as IDataReference;

			// A mismatch does not stop the loop, so one call reports every data reference with
			// wrong names.
			if (!utils.StringArraysAreEqualIgnoringCase(dataRef.DataNames, expectedDataNamesByDataRef[drName]))
			{
				isValid = false;
				errors.Add(
					String.Format(
						"Data Reference '{0}' expected names were {1}\n actual names were {2}",
						drName,
						String.Join(", ", expectedDataNamesByDataRef[drName]),
						String.Join(", ", dataRef.DataNames.ToArray())
						)
					);
			}
		}
		return isValid;
	}

}
}
