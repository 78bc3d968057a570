/*
 * Computes per-person inputs for the work tour mode choice logsum and restricts which modes are
 * eligible. PrepareModel runs first: it caches the column offsets of the household, person, zone,
 * tour, half-tour, pass and derived tables, and gives each single-record table one row. The other
 * methods assume this has happened, because every offset field starts at -1. For each evaluation,
 * CopyDataToValueArrays copies row 0 of each mapped table into the durable and transient value
 * arrays. DoDerivedDurableValueCalculations fills the derived durable row from the current
 * household, person, home zone and tour.
 * ImposeLocationIndependentEligibilityConstraintsOnAlternatives then narrows the modes using
 * escort passenger and escort stop counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelComponent;
using ModelFramework;
using ModelFramework.Extensions;
using Utils;

namespace ModelComponent
{
	/// <summary>
	/// Computes the mode choice logsums for work tours.
	/// </summary>
	/// <remarks>
	/// This class extends the UsualWorkplaceLocationTourModeChoiceLogsum class to compute the mode
	/// logsums for work tours.  It overrides the functions that define how the derived values,
	/// the eligibility of the alternatives and the logsum inputs are obtained.
	/// </remarks>
	public class WorkTourModeChoiceLogsum : UsualWorkplaceLocationTourModeChoiceLogsum
	{
		/// <summary>
		/// Modeled household record for the current household; only the nCars and noCarsInHh
		/// columns are read. It must be assigned before PrepareModel, which looks up its offsets
		/// and allocates its single row.
		/// </summary>
		public MemoryDataReference<Int32> HouseholdModeledData { get; set; }

		/// <summary>
		/// Household pass record; GetPassInformation reads its two flag columns from the first row.
		/// </summary>
		public MemoryDataReference<Int32> HouseholdPassData { get; set; }

		#region DataMembers
		/// <summary>
		/// Column offsets into the household base row. Like every offset field below, each stays -1
		/// until PrepareModel looks it up by column name, so no other method may run before
		/// PrepareModel.
		/// </summary>
		int col_hhBase_hhzon = -1;
		int col_hhBase_hhid = -1;
		int col_hhBase_hhinc5s = -1;
		int col_hhBase_hhsize = -1;
		int col_hhBase_hchildren = -1;
		int col_hhBase_hh1person = -1;
		int col_hhBase_hWorkers = -1;
		int col_hhBase_hChild1 = -1;
		int col_hhBase_hChild2 = -1;

        /// <summary>
        /// Offsets into the current person's row, read by the derived value and eligibility
        /// calculations.
        /// </summary>
        int col_person_ptypeDAP = -1;
		int col_person_age = -1;
		int col_person_gender = -1;

		/// <summary>
		/// Offsets into a zone row; the row is picked by home zone id, not cached as a single
		/// record.
		/// </summary>
		int col_zone_totEmpDen = -1;
		int col_zone_mix_dens = -1;

		/// <summary>
		/// Output columns of the derived durable row; DoDerivedDurableValueCalculations writes
		/// every one of them on each call.
		/// </summary>
		int col_derivedDurables_hworkers = -1;
		int col_derivedDurables_hchildren = -1;
		int col_derivedDurables_nCars = -1;
		int col_derivedDurables_incLt50k = -1;
		int col_derivedDurables_incGt75k = -1;
		int col_derivedDurables_ageGt35 = -1;
		int col_derivedDurables_ageGt65 = -1;
		int col_derivedDurables_male = -1;
		int col_derivedDurables_nMndStopsHt12 = -1;
		int col_derivedDurables_nNMStopsHt12 = -1;
		int col_derivedDurables_arrivalAM = -1;
		int col_derivedDurables_returnPM = -1;
		int col_derivedDurables_mixDensOrigin = -1;
		int col_derivedDurables_totEmpDensOrigin = -1;
		int col_derivedDurables_autoGeWorker = -1;
		int col_derivedDurables_autoGeDriver = -1;

		int col_hhModeled_nCars = -1;
		int col_hhModeled_noCarsInHh = -1;

		/// <summary>
		/// The highway pass offset is looked up under the column name "mnPass".
		/// </summary>
		int col_hhPass_hwyPass = -1;
		int col_hhPass_transPass = -1;

		/// <summary>
		/// Offsets into the tour row: the times, the tour counts and the outbound and inbound
		/// escort counts.
		/// </summary>
		int col_tours_arrival = -1;
		int col_tours_departure = -1;
		int col_tours_nTours = -1;
		int col_tours_nWorkTours = -1;
		int col_tours_nEscOut = -1;
		int col_tours_nEscIn = -1;

		/// <summary>
		/// Stop counts by purpose. These offsets are looked up on HalfTour1 only but are also used
		/// to index HalfTour2 rows, so both references must share one column layout.
		/// </summary>
		int col_halfTour_nMeal = -1;
		int col_halfTour_nPerBus = -1;
		int col_halfTour_nSocial = -1;
		int col_halfTour_nEscort = -1;
		int col_halfTour_nSchEsc = -1;
		int col_halfTour_nWork = -1;
		int col_halfTour_nShop = -1;
		int col_halfTour_nSchool = -1;
		int col_halfTour_nUniver = -1;


		#endregion

		//-----------------------------------------------------------------------------------------------------
		#region Constructor

		public WorkTourModeChoiceLogsum ( IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase )
			: base ( monteCarlo, modelComponentBase )
		{
		}

		#endregion
		//-----------------------------------------------------------------------------------------------------

		#region PrepareModel
		//-----------------------------------------------------------------------------------------------------
		protected override void PrepareModel ( )
		{
			// Offset caches
			this.col_hhBase_hhzon = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hhzon" );
			this.col_hhBase_hhid = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hhid" );
			this.col_hhBase_hhinc5s = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hhinc5s" );
			this.col_hhBase_hhsize = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hhsize" );
			this.col_hhBase_hchildren = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hchildren" );
			this.col_hhBase_hh1person = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hh1person" );
			this.col_hhBase_hWorkers = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hWorkers" );
			this.col_hhBase_hChild1 = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hChild1" );
			this.col_hhBase_hChild2 = ( (IDataReference) this.HouseholdBaseData ).GetDataOffset ( "hChild2" );
					
            this.col_person_ptypeDAP        = ( (IDataReference)this.Persons ).GetDataOffset("ptypeDAP");
            this.col_person_age				= ( (IDataReference) this.Persons ).GetDataOffset ( "age" );
			this.col_person_gender			= ( (IDataReference) this.Persons ).GetDataOffset ( "gender" );

			this.col_zone_mix_dens			= ( (IDataReference) this.Zones ).GetDataOffset ( "mix_dens" );
			this.col_zone_totEmpDen			= ( (IDataReference) this.Zones ).GetDataOffset ( "totEmpDen" );

			this.col_derivedDurables_hworkers = ((IDataReference) DerivedDurableValues).GetDataOffset ( "hworkers" );
			this.col_derivedDurables_hchildren = ((IDataReference) DerivedDurableValues).GetDataOffset ( "hchildren" );
			this.col_derivedDurables_nCars = ((IDataReference) DerivedDurableValues).GetDataOffset ( "nCars" );
			this.col_derivedDurables_incLt50k = ((IDataReference) DerivedDurableValues).GetDataOffset ( "incLt50k" );
			this.col_derivedDurables_incGt75k = ((IDataReference) DerivedDurableValues).GetDataOffset ( "incGt75k" );
			this.col_derivedDurables_ageGt35 = ((IDataReference) DerivedDurableValues).GetDataOffset ( "ageGt35" );
			this.col_derivedDurables_ageGt65 = ((IDataReference) DerivedDurableValues).GetDataOffset ( "ageGt65" );
			this.col_derivedDurables_male = ((IDataReference) DerivedDurableValues).GetDataOffset ( "male" );
			this.col_derivedDurables_nMndStopsHt12 = ((IDataReference) DerivedDurableValues).GetDataOffset ( "nMndStopsHt12" );
			this.col_derivedDurables_nNMStopsHt12 = ((IDataReference) DerivedDurableValues).GetDataOffset ( "nNMStopsHt12" );
			this.col_derivedDurables_arrivalAM = ((IDataReference) DerivedDurableValues).GetDataOffset ( "arrivalAM" );
			this.col_derivedDurables_returnPM = ((IDataReference) DerivedDurableValues).GetDataOffset ( "returnPM" );
			this.col_derivedDurables_mixDensOrigin = ((IDataReference) DerivedDurableValues).GetDataOffset ( "mixDensOrigin" );
			this.col_derivedDurables_totEmpDensOrigin = ((IDataReference) DerivedDurableValues).GetDataOffset ( "totEmpDensOrigin" );
			this.col_derivedDurables_autoGeWorker = ((IDataReference) DerivedDurableValues).GetDataOffset ( "autoGeWorker" );
			this.col_derivedDurables_autoGeDriver = ((IDataReference) DerivedDurableValues).GetDataOffset ( "autoGeDriver" );

            this.col_hhModeled_nCars = ((IDataReference)this.HouseholdModeledData).GetDataOffset("nCars");
            this.col_hhModeled_noCarsInHh = ((IDataReference)this.HouseholdModeledData).GetDataOffset("noCarsInHh");

            // The highway pass flag comes from the "mnPass" column of the pass record.
            this.col_hhPass_hwyPass = ((IDataReference)this.HouseholdPassData).GetDataOffset("mnPass");
            this.col_hhPass_transPass = ((IDataReference)this.HouseholdPassData).GetDataOffset("transPass");

			this.col_tours_arrival = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("arrival");
			this.col_tours_departure = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("departure");
			this.col_tours_nTours = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("nTours");
			this.col_tours_nWorkTours = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("nWorkTours");
			this.col_tours_nEscOut = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("nEscOut");
			this.col_tours_nEscIn = ((IDataReference) this.DataReferences["Tours"]).GetDataOffset("nEscIn");

			// Only HalfTour1 is queried for offsets; HalfTour2 reuses the same positions.
			this.col_halfTour_nMeal = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nMeal");
			this.col_halfTour_nPerBus = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nPerBus");
			this.col_halfTour_nSocial = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nSocial");
			this.col_halfTour_nEscort = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nEscort");
			this.col_halfTour_nSchEsc = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nSchEsc");
			this.col_halfTour_nWork = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nWork");
			this.col_halfTour_nShop = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nShop");
			this.col_halfTour_nSchool = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nSchool");
			this.col_halfTour_nUniver = ((IDataReference) this.DataReferences["HalfTour1"]).GetDataOffset("nUniver");			

			((IMemoryDataReference) this.Persons).AllocateDataRows ( 1 );

			((IMemoryDataReference) this.HouseholdBaseData).AllocateDataRows ( 1 );
			// Each single-record table gets exactly one row, because every method here reads only
			// row 0 (AllData[0] or FirstRow). Zones gets no allocation because it is indexed by
			// zone id.
			this.HouseholdModeledData.AllocateDataRows ( 1 );
			this.HouseholdPassData.AllocateDataRows ( 1 );

			((IMemoryDataReference) this.Tours).AllocateDataRows ( 1 );			
			((IMemoryDataReference) this.DataReferences["HalfTour1"]).AllocateDataRows ( 1 );
			((IMemoryDataReference) this.DataReferences["HalfTour2"]).AllocateDataRows ( 1 );

			((IMemoryDataReference) this.DerivedDurableValues).AllocateDataRows ( 1 );

		}

		/// <summary>
		/// function for copying data from the durable and transient data reference to the
		/// DurableValues or TransientValues array respectively.
		/// </summary>
		/// <remarks>
		/// this array will look at all the durable and transient values defined in its member
		/// dictionaries &amp; store the new, updated raw data in its member list to use in
		/// coming calculations
		/// </remarks>
		protected override bool CopyDataToValueArrays ( )
		{
			// Only the durable copies feed this flag; the results of the transient copies are
			// discarded. The method therefore returns true only when some durable value changed.
			bool hasChanged = false;

			foreach ( string dataMapName in this.DurableValueMaps.Keys ) {
				IDataReference dataReference = this.DataReferences[dataMapName];
				// Map names with no matching data reference are skipped silently.
				if ( dataReference != null ) {
					foreach ( ArrayToArrayMap map in this.DurableValueMaps[dataMapName] ) {
						// The source is always row 0, the single current record allocated in
						// PrepareModel.
						hasChanged |= this.utils.CopyArrayRange ( (IList) dataReference.AllData[0], this.DurableValues, map );
					}
				}
			}
			foreach ( string dataMapName in this.TransientValueMaps.Keys ) {
				IDataReference dataReference = this.DataReferences[dataMapName];
				if ( dataReference != null ) {
					foreach ( ArrayToArrayMap map in this.TransientValueMaps[dataMapName] ) {
						// Transient values are refreshed on every call, whether or not they
						// changed.
						this.utils.CopyArrayRange ( (IList) dataReference.AllData[0], this.TransientValues, map );
					}
				}
			}
			return hasChanged;
		}
		#endregion

		#region implemented member functions

		/// <summary>
		/// Computes the derived durable values for the current household, person and tour.
		/// </summary>
		/// <param name="homeZoneId">the household's home zone</param>
		protected override void DoDerivedDurableValueCalculations ( int homeZoneId )
		{
			IList hhBase = (IList) this.HouseholdBaseData.AllData[0];
			IList hhModeled = (IList) this.HouseholdModeledData.AllData[0];
			IList person = (IList) this.DataReferences["Persons"].AllData[0];
			// Zone rows are addressed by 1-based zone id, so zone 1 is row 0; a homeZoneId of 0
			// would index -1.
			IList homeZone = (IList) this.DataReferences["Zones"].AllData[homeZoneId - 1];
			IList tour = (IList) this.DataReferences["Tours"].AllData[0];
			IList derivedDurables = (IList) this.DerivedDurableValues.AllData[0];

			IList half_tour1 = (IList) this.DataReferences["HalfTour1"].AllData[0];
			IList half_tour2 = (IList) this.DataReferences["HalfTour2"].AllData[0];

			Int32 nMndTestStop1 = Convert.ToInt32 ( tour[this.col_tours_nTours] );
			Int32 nMndTestStop2 = Convert.ToInt32 ( tour[this.col_tours_nWorkTours] );
			Int32 nMndHalfTour1Meal = Convert.ToInt32 ( half_tour1[this.col_halfTour_nMeal] );
			Int32 nMndHalfTour1PerBus = Convert.ToInt32 ( half_tour1[this.col_halfTour_nPerBus] );
			Int32 nMndHalfTour1Social = Convert.ToInt32 ( half_tour1[this.col_halfTour_nSocial] );
			Int32 nMndHalfTour1Escort = Convert.ToInt32 ( half_tour1[this.col_halfTour_nEscort] );
			Int32 nMndHalfTour1SchEsc = Convert.ToInt32 ( half_tour1[this.col_halfTour_nSchEsc] );
			Int32 nMndHalfTour1Work = Convert.ToInt32 ( half_tour1[this.col_halfTour_nWork] );
			Int32 nMndHalfTour1Shop = Convert.ToInt32 ( half_tour1[this.col_halfTour_nShop] );
			Int32 nMndHalfTour1School = Convert.ToInt32 ( half_tour1[this.col_halfTour_nSchool] );
			Int32 nMndHalfTour1Univer = Convert.ToInt32 ( half_tour1[this.col_halfTour_nUniver] );
			Int32 nMndHalfTour2Meal = Convert.ToInt32 ( half_tour2[this.col_halfTour_nMeal] );
			Int32 nMndHalfTour2PerBus = Convert.ToInt32 ( half_tour2[this.col_halfTour_nPerBus] );
			Int32 nMndHalfTour2Social = Convert.ToInt32 ( half_tour2[this.col_halfTour_nSocial] );
			Int32 nMndHalfTour2Escort = Convert.ToInt32 ( half_tour2[this.col_halfTour_nEscort] );
			Int32 nMndHalfTour2SchEsc = Convert.ToInt32 ( half_tour2[this.col_halfTour_nSchEsc] );
			Int32 nMndHalfTour2Work = Convert.ToInt32 ( half_tour2[this.col_halfTour_nWork] );
			Int32 nMndHalfTour2Shop = Convert.ToInt32 ( half_tour2[this.col_halfTour_nShop] );
			Int32 nMndHalfTour2School = Convert.ToInt32 ( half_tour2[this.col_halfTour_nSchool] );
			Int32 nMndHalfTour2Univer = Convert.ToInt32 ( half_tour2[this.col_halfTour_nUniver] );

			// Stops of each half tour are split into work, school and university stops and stops of
			// all other purposes; nMndStopsHt12 and nNMStopsHt12 count them over both half tours.
			Int32 nMndWork = nMndHalfTour1Work + nMndHalfTour1School + nMndHalfTour1Univer;
			Int32 nMndMeal = nMndHalfTour1Meal + nMndHalfTour1PerBus + nMndHalfTour1Social + nMndHalfTour1Escort + nMndHalfTour1SchEsc + nMndHalfTour1Shop;
			Int32 nMndHalfTour2WorkSchoolUnivers = nMndHalfTour2Work + nMndHalfTour2School + nMndHalfTour2Univer;
			Int32 nMndRestStuff = nMndHalfTour2Meal + nMndHalfTour2PerBus + nMndHalfTour2Social + nMndHalfTour2Escort + nMndHalfTour2SchEsc + nMndHalfTour2Shop;


			Int32 nWorker = Convert.ToInt32 ( hhBase[this.col_hhBase_hWorkers] );
			Int32 nCars = Convert.ToInt32 ( hhModeled[col_hhModeled_nCars] );
			Int32 nHhInc5s = Convert.ToInt32 ( hhBase[this.col_hhBase_hhinc5s] );
			Int32 nChildren = Convert.ToInt32 ( hhBase[this.col_hhBase_hchildren] );
			Int32 nPersons = Convert.ToInt32 ( hhBase[this.col_hhBase_hhsize] );

			// Adults are household size minus the two child counts; e.g. hhsize 4 with hChild1 1
			// and hChild2 1 gives 2 adults, which autoGeDriver then compares against.
			Int32 nAdults = nPersons - Convert.ToInt32 ( hhBase[this.col_hhBase_hChild1] ) - Convert.ToInt32 ( hhBase[this.col_hhBase_hChild2] );

			// The raw person type value is cast through the PersonType enum to reach an integer.
			Int32 nPtype = (Int32)((PersonType)person[this.col_person_ptypeDAP]);
			Int32 ageType = person.GetInt ( this.col_person_age );
			Int32 nGender = Convert.ToInt32 ( person[this.col_person_gender] );

			Double zoneMixedDensity = homeZone.GetDouble ( col_zone_mix_dens );
			Double zoneEmpDensity = homeZone.GetDouble ( col_zone_totEmpDen );

			// Tour times are stored as doubles on a 24-hour clock and converted to time slots
			// before the peak tests.
			Double tourArrivalPeriod = Convert.ToDouble ( tour[col_tours_arrival] );
			Double tourDeparturePeriod = Convert.ToDouble ( tour[col_tours_departure] );
			
			// The AM peak flag is tested on the arrival time and the PM peak flag on the departure
			// time, not both on one time.
			bool isAMPeak = tourArrivalPeriod.ToTimeSlotFrom24HrTime ( ).IsAMPeakPeriod ( );
			bool isPMPeak = tourDeparturePeriod.ToTimeSlotFrom24HrTime ( ).IsPMPeakPeriod ( );


			derivedDurables[this.col_derivedDurables_hworkers] = nWorker;
			derivedDurables[this.col_derivedDurables_hchildren] = nChildren;
			derivedDurables[this.col_derivedDurables_nCars] = nCars;

			// The income category splits around 2: values 0 or 1 set incLt50k, 3 and above set
			// incGt75k, and exactly 2 sets neither flag.
			derivedDurables[this.col_derivedDurables_incLt50k] = nHhInc5s < 2 ? 1 : 0;
			derivedDurables[this.col_derivedDurables_incGt75k] = nHhInc5s > 2 ? 1 : 0;
			// Age category thresholds: above 6 sets ageGt35 and above 9 also sets ageGt65, so any
			// person with ageGt65 set also has ageGt35 set.
			derivedDurables[this.col_derivedDurables_ageGt35] = ageType > 6 ? 1 : 0;
			derivedDurables[this.col_derivedDurables_ageGt65] = ageType > 9 ? 1 : 0;
			derivedDurables[this.col_derivedDurables_male] = nGender == 1 ? 1 : 0;
			// Work, school and university stops on both half tours, e.g. 1 work on half tour 1
			// plus 1 school on half tour 2 gives 2.
			derivedDurables[this.col_derivedDurables_nMndStopsHt12] = nMndWork + nMndHalfTour2WorkSchoolUnivers;
			derivedDurables[this.col_derivedDurables_nNMStopsHt12] = nMndMeal + nMndRestStuff;
			derivedDurables[this.col_derivedDurables_arrivalAM] = isAMPeak ? 1 : 0;
			derivedDurables[this.col_derivedDurables_returnPM] = isPMPeak ? 1 : 0;
			derivedDurables[this.col_derivedDurables_mixDensOrigin] = zoneMixedDensity;
			derivedDurables[this.col_derivedDurables_totEmpDensOrigin] = zoneEmpDensity;
			// Requires at least one car, so 0 cars and 0 workers gives 0, while 2 cars and 2
			// workers gives 1.
			derivedDurables[this.col_derivedDurables_autoGeWorker] = nCars >= nWorker && nCars >0 ?  1 : 0;
			// This has no car check: 0 cars and 0 adults gives 1, but 1 car and 2 adults gives 0.
			derivedDurables[this.col_derivedDurables_autoGeDriver] = nCars >= nAdults ?  1 : 0;
		}

		/// <summary>
		/// Starts from the base class's constraints. If the base already settled on a mode
		/// (anything other than None), that result is returned untouched and none of the
		/// passenger or escort rules below are applied.
		/// </summary>
		protected override TourMode ImposeLocationIndependentEligibilityConstraintsOnAlternatives ( IAlternative[] alternatives )
		{
			TourMode firstAvailableMode = base.ImposeLocationIndependentEligibilityConstraintsOnAlternatives ( alternatives );
			if ( firstAvailableMode != TourMode.None ) {
				return firstAvailableMode;
			}

			IList person = (IList) this.DataReferences["Persons"].AllData[0];

			Int32 age = person.GetInt ( col_person_age );

			// The tour row is read as doubles so that a missing escort count can be detected as
			// NaN.
			double[] tour = ((MemoryDataReference<double>) this.Tours).FirstRow();
			int[] hh = HouseholdModeledData.FirstRow();
			int nPassengers = 0;
			// When nEscIn is NaN, nPassengers stays 0 and no escort passenger rules apply.
			if ( !Double.IsNaN(tour[col_tours_nEscIn]) ) {
				int nOut = ((IList) tour).GetInt ( col_tours_nEscOut );
				int nIn = ((IList)tour).GetInt ( col_tours_nEscIn );
				// The passenger count is the larger of the outbound and inbound escort counts,
				// e.g. 1 out and 2 in gives 2.
				nPassengers = Math.Max ( nOut, nIn );
			}

			// The &= keeps any ineligibility the base already set. Drive alone also needs zero
			// passengers and a household whose noCarsInHh flag is not 1.
			alternatives[DAIndex].IsEligible &= nPassengers == 0 && !(hh[col_hhModeled_noCarsInHh]==1);

			// With any passenger, every alternative is reset to ineligible, overriding the base
			// constraints, and then only the two shared ride modes are reopened.
			if ( nPassengers > 0 ) {
				// set all false except SR2 and SR3
				foreach ( IAlternative alternative in alternatives ) {
					alternative.IsEligible = false;
				}
				alternatives[SR2Index].IsEligible = true;
				alternatives[SR3Index].IsEligible = true;
				// set to false sr2 if nPassengers is greater than 1
				if ( nPassengers > 1 ) {
					alternatives[SR2Index].IsEligible = false;
					return TourMode.SharedRide3;
				}
			}

			IList half_tour1 = (IList) this.DataReferences["HalfTour1"].AllData[0];
			IList half_tour2 = (IList)this.DataReferences["HalfTour2"].AllData[0];

			//find any escorting stuff:
			int nMndHalfTour1Escort = half_tour1.GetInt (col_halfTour_nEscort);
			// Escort stop counts use the HalfTour1 offsets for both half tours.
			int nMndHalfTour2Escort = half_tour2.GetInt (col_halfTour_nEscort);
			int totEscorts = nMndHalfTour1Escort + nMndHalfTour2Escort;

			// Any escort stop on either half tour removes drive alone. With one passenger it is
			// already ineligible from the step above.
			alternatives[DAIndex].IsEligible &= nPassengers == 0 && totEscorts == 0;
			// Shared ride 2 stays eligible only for fewer than two passengers, on top of its
			// current state.
			alternatives[SR2Index].IsEligible &= nPassengers < 2;

			// Execution reaches here only when the base returned None, so None is returned and the
			// choice rests on the eligibility flags set above.
			return firstAvailableMode;
		}

		/// <summary>
		/// Returns the raw 24-hour arrival and departure values from the first tour row, without
		/// the time slot conversion used for the peak flags.
		/// </summary>
		protected override void GetCurrentArrivalAndDeparturePeriods ( out double arrivalPeriod, out double departurePeriod )
		{
			double[] tour = ((MemoryDataReference<double>) this.Tours).FirstRow ( );
			arrivalPeriod = tour[col_tours_arrival];
			departurePeriod = tour[col_tours_departure];
		}

		/// <summary>
		/// Each flag is true only when its column in the first pass row equals exactly 1; any other
		/// value, including 2, counts as no pass.
		/// </summary>
		protected override void GetPassInformation ( out bool hasTransponder, out bool hasTransitPass )
		{
			IList hhPass = this.HouseholdPassData.FirstRow ( );
			hasTransponder = ( (IList) hhPass ).GetInt ( col_hhPass_hwyPass ) == 1;
			hasTransitPass = ( (IList) hhPass ).GetInt ( col_hhPass_transPass ) == 1;
		}

		#endregion implemented member functions
		//------------------------------------------------------------------
	}
}
