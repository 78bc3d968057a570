/*
 * Builds a row of seventeen explanatory variables for a multinomial choice submodel from one
 * person's household attributes, home and work zones, and the counts produced by earlier
 * submodels. PrepareModel must run before PerformDerivedValueCalculations, because it resolves the
 * five data references and every column offset by name, taking the two zone columns from AllZones.
 * Each calculation reads row 0 of SubmodelResults, Persons and Zones, may look up the work zone's
 * row in AllZones, fills a newly allocated row, and publishes it as DerivedResults. Most entries
 * are 0/1 indicators, but two of them are raw sums of counts. The prior_* fields persist between
 * calls so that the return value reports whether the income category or the presence of children
 * changed.
 */
using System;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;

namespace ModelComponent{
    public class DAPPartTimeWorker : DAPMultinomialSubmodel{


		MemoryDataReference<int> submodelResults;
		MemoryDataReference<double> derivedResults;
		MemoryDataReference<double> persons;
		MemoryDataReference<double> zones;
		/// <summary>
		/// Indexed by work zone ID minus one, so row k must hold the zone whose ID is k+1.
		/// </summary>
		MemoryDataReference<double> allZones;
		/// <summary>
		/// Built once in PrepareModel; any name missing from it throws KeyNotFoundException during
		/// the calculation.
		/// </summary>
		Dictionary<string, int> srMap;
		/// <summary>
		/// Holds a single row that is reallocated on every call, so a published result is never
		/// overwritten in place.
		/// </summary>
		double[][] derivedData = new double[1][];
		/// <summary>
		/// Every offset stays -1 until PrepareModel resolves it.
		/// </summary>
		int col_persons_hhinc5s = -1;
		int col_persons_hhsize = -1;
		int col_persons_age = -1;
		int col_persons_female = -1;
		int col_persons_hchild1 = -1;
		int col_persons_hchild2 = -1;
		int col_persons_hnwa = -1;
		int col_persons_hsen = -1;
		int col_persons_hftw = -1;
		int col_persons_hstud = -1;
		int col_persons_hadults = -1;
		int col_persons_workzoneid = -1;
		int col_persons_hhzon = -1;
		int col_persons_hchildren = -1;
		int col_persons_logRtToWk = -1;
		int col_allzones_zoneId = -1;
		int col_allzones_tw_acc = -1;
		int prior_hhinc = -1;
		/// <summary>
		/// Starting as null guarantees that the first call returns true.
		/// </summary>
		bool? prior_houseHasChildren = null;

		public DAPPartTimeWorker(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
			: base(monteCarlo, modelComponentBase){}

		public override void PrepareModel(){
			base.PrepareModel();
			this.derivedResults = this.DataReferences["DerivedResults"] as MemoryDataReference<double>;
			this.submodelResults = this.DataReferences["SubmodelResults"] as MemoryDataReference<int>;
			this.zones = this.DataReferences["Zones"] as MemoryDataReference<double>;
			this.allZones = this.DataReferences["AllZones"] as MemoryDataReference<double>;
			this.srMap = this.submodelResults.MapDataOffsets();

			this.persons = this.DataReferences["Persons"] as MemoryDataReference<double>;
			this.col_persons_hhinc5s = this.persons.GetDataOffset("hhinc5s");
			this.col_persons_hhsize = this.persons.GetDataOffset("hhsize");
			this.col_persons_age = this.persons.GetDataOffset("age");
			this.col_persons_female = this.persons.GetDataOffset("female");
			this.col_persons_hchild1 = this.persons.GetDataOffset("hchild1");
			this.col_persons_hchild2 = this.persons.GetDataOffset("hchild2");
			this.col_persons_hnwa = this.persons.GetDataOffset("hnwa");
			this.col_persons_hsen = this.persons.GetDataOffset("hsen");
			this.col_persons_hftw = this.persons.GetDataOffset("hftw");
			this.col_persons_hstud = this.persons.GetDataOffset("hstud");
			this.col_persons_hadults = this.persons.GetDataOffset("hadults");
			this.col_persons_workzoneid = this.persons.GetDataOffset("workzoneid");
			this.col_persons_hhzon = this.persons.GetDataOffset("hhzon");
			this.col_persons_hchildren = this.persons.GetDataOffset("hchildren");
			this.col_persons_logRtToWk = this.persons.GetDataOffset("logRtToWk");

			this.col_allzones_zoneId = this.allZones.GetDataOffset("zoneId");
			this.col_allzones_tw_acc = this.allZones.GetDataOffset("tw_acc");
        }

        public override bool PerformDerivedValueCalculations()
        {
			// The row length comes from DerivedResults, which therefore needs at least seventeen
			// columns for indices 0 through 16.
			this.derivedData[0] = new double[this.derivedResults.GetRowLength()];
			// Row 0 of each reference holds the values of the person currently being processed.
			IList<int> submodelResultValues = this.submodelResults.AllData[0] as IList<int>;
			IList personValues = this.persons.AllData[0] as IList;
			IList zoneValues = this.zones.AllData[0] as IList;

			#region NMT
			//non mandatory
			int femaleInd = Convert.ToInt32(personValues[this.col_persons_female]); //female == 0
			int nC1_NMT = submodelResultValues[this.srMap["nC1_NMT"]];
			int nC2_NMT = submodelResultValues[this.srMap["nC2_NMT"]];
			int nC3_NMT = submodelResultValues[this.srMap["nC3_NMT"]];
			int nC1_SAH = submodelResultValues[this.srMap["nC1_SAH"]];
			int nC2_SAH = submodelResultValues[this.srMap["nC2_SAH"]];
			int nC3_SAH = submodelResultValues[this.srMap["nC3_SAH"]];
			int nC1_OOA = submodelResultValues[this.srMap["nC1_OOA"]];
			int nC2_OOA = submodelResultValues[this.srMap["nC2_OOA"]];
			int nC3_OOA = submodelResultValues[this.srMap["nC3_OOA"]];
			int nC1_Ext = submodelResultValues[this.srMap["nC1_Ext"]];
			int nC2_Ext = submodelResultValues[this.srMap["nC2_Ext"]];
			int nC3_Ext = submodelResultValues[this.srMap["nC3_Ext"]];
			int nC1_Mandatory = submodelResultValues[this.srMap["nC1_Mandatory"]];
			int nC2_Mandatory = submodelResultValues[this.srMap["nC2_Mandatory"]];
			int nC3_Mandatory = submodelResultValues[this.srMap["nC3_Mandatory"]];
			int nNWA_NMT = submodelResultValues[this.srMap["nNWA_NMT"]];
			int nSen_NMT = submodelResultValues[this.srMap["nSen_NMT"]];
			int nPTW_NMT = submodelResultValues[this.srMap["nPTW_NMT"]];
			int nNWA_SAH = submodelResultValues[this.srMap["nNWA_SAH"]];
			int nSen_SAH = submodelResultValues[this.srMap["nSen_SAH"]];
			int nPTW_SAH = submodelResultValues[this.srMap["nPTW_SAH"]];
			int nNWA_OOA = submodelResultValues[this.srMap["nNWA_OOA"]];
			int nSen_OOA = submodelResultValues[this.srMap["nSen_OOA"]];
			int nPTW_OOA = submodelResultValues[this.srMap["nPTW_OOA"]];
			int nNWA_Ext = submodelResultValues[this.srMap["nNWA_Ext"]];
			int nSen_Ext = submodelResultValues[this.srMap["nSen_Ext"]];
			int nPTW_Ext = submodelResultValues[this.srMap["nPTW_Ext"]];
			int nNWA_Mandatory = submodelResultValues[this.srMap["nNWA_Mandatory"]];
			int nSen_Mandatory = submodelResultValues[this.srMap["nSen_Mandatory"]];
			int nPTW_Mandatory = submodelResultValues[this.srMap["nPTW_Mandatory"]];

			//Results are dependent on the following inputs
			int hchild1 = Convert.ToInt32(personValues[this.col_persons_hchild1]);
			int hchild2 = Convert.ToInt32(personValues[this.col_persons_hchild2]);
			int hsen = Convert.ToInt32(personValues[this.col_persons_hsen]);		//# of seniors
			int hftw = Convert.ToInt32(personValues[this.col_persons_hftw]);		//# of full time workers
			int hnwa = Convert.ToInt32(personValues[this.col_persons_hnwa]);		//# of non working adults
			int hstud = Convert.ToInt32(personValues[this.col_persons_hstud]);  //# of students
			int hadults = Convert.ToInt32(personValues[this.col_persons_hstud]);

			// A value of 0 or less means there is no work zone row to look up in AllZones.
			int personOrZoneId = Convert.ToInt32(personValues[this.col_persons_workzoneid]);  //person work zone ID
			int TAZ = Convert.ToInt32(personValues[this.col_persons_hhzon]);
			int tw_acc_IND = Convert.ToInt32(personValues[this.col_persons_hchildren]);

			double houseOrZoneValue = 50000;
			double houseOrZoneValue1 = Convert.ToInt32(zoneValues[this.col_allzones_tw_acc]);
			double houseOrZoneValue3 = 30000;

			// An ID of 0 or less skips the lookup and keeps the defaults 50000 and 30000. An ID
			// from 1 up to the number of AllZones rows is valid; for example ID 7 reads row 6, and
			// a larger ID would index past the end.
			if (personOrZoneId > 0)
			{
				//index of ID in AllZones is -1 because WorkZoneID may be zero for some persons
				IList allZoneValues = this.allZones.AllData[personOrZoneId - 1] as IList; //pass records for all TAZs
				houseOrZoneValue3 = Convert.ToInt32(allZoneValues[this.col_allzones_tw_acc]);

				double logRtToWk = Convert.ToDouble(personValues[this.col_persons_logRtToWk]);
				houseOrZoneValue = logRtToWk;
			}
			#endregion
			
			//Derived variables
			int hhinc5s = personValues.GetInt(col_persons_hhinc5s);
			// Only a female code of exactly 0 counts as male.
			bool male = personValues.GetInt(col_persons_female) == 0 ? true : false;
			bool houseHasChildren = personValues.GetInt(col_persons_hchildren) > 0 ? true : false;
			// This is computed before the priors are replaced at the end, and it ignores changes
			// in the submodel counts.
			bool changedDerivedResults = this.prior_hhinc != hhinc5s || this.prior_houseHasChildren == null || this.prior_houseHasChildren.Value != houseHasChildren;

			// hhinc5s 1 or 2 gives 1, and 3 or more gives 0.
			this.derivedData[0][0] = hhinc5s > 2 ? 0 : 1;
			// Unlike index 0, this flags the single category 4.
			this.derivedData[0][1] = hhinc5s == 4 ? 1 : 0;
			this.derivedData[0][2] = houseHasChildren ? 1 : 0;
			// Set to 1 only for a male in a household with children.
			this.derivedData[0][3] = houseHasChildren && male ? 1 : 0;
			// This is 1 when the home zone equals the work zone; a person with work zone ID 0
			// gives 0 unless hhzon is also 0.
			this.derivedData[0][4] = TAZ == personOrZoneId ? 1 : 0;
			// Age codes above 6 give 1.
			this.derivedData[0][5] = personValues.GetInt(this.col_persons_age) > 6 ? 1 : 0;
			this.derivedData[0][6] = male ? 1 : 0;
			this.derivedData[0][7] = nNWA_NMT + nSen_NMT > 0 ? 1 : 0;
			this.derivedData[0][8] = nSen_NMT > 0 ? 1 : 0;
			this.derivedData[0][9] = nC2_NMT > 0 ? 1 : 0;
			this.derivedData[0][10] = nC3_NMT > 0 ? 1 : 0;
			// This is a count, not a flag: for example PTW 1, NWA 0 and Sen 2 give 3.
			this.derivedData[0][11] = nPTW_Mandatory + nNWA_Mandatory + nSen_Mandatory;
			this.derivedData[0][12] = nC2_SAH > 0 ? 1 : 0;
			this.derivedData[0][13] = nC3_SAH > 0 ? 1 : 0;
			// This is also a raw count of the PTW, NWA and Sen stay-at-home results.
			this.derivedData[0][14] = nPTW_SAH + nNWA_SAH + nSen_SAH;
			// This is 1 when any C2 or C3 external count is positive; index 16 does the same for
			// the NWA and Sen counts.
			this.derivedData[0][15] = nC2_Ext + nC3_Ext > 0 ? 1 : 0;
			this.derivedData[0][16] = nNWA_Ext + nSen_Ext > 0 ? 1 : 0;

			// The priors are updated after publishing, so the next call compares against this
			// person's income and children.
			this.derivedResults.AllData = this.derivedData;
			this.prior_houseHasChildren = houseHasChildren;
			this.prior_hhinc = hhinc5s;
			return changedDerivedResults;
        }
    }
}
