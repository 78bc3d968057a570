/*
 * Turns one person's attributes and the counts produced by earlier submodels into a row of eight
 * 0/1 explanatory variables for a multinomial choice submodel. PrepareModel must run first,
 * because it resolves the data references and the column offsets that
 * PerformDerivedValueCalculations reads. Each calculation reads row 0 of SubmodelResults and
 * Persons, fills a newly allocated row, and publishes it as the whole of DerivedResults. The
 * prior_* fields persist between calls, so the return value reports whether the income category or
 * the presence of children changed since the last call.
 */
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;
using System.Collections;

namespace ModelComponent{
    public class DAPAdultStudent : DAPMultinomialSubmodel{


		MemoryDataReference<int> submodelResults;
		MemoryDataReference<double> derivedResults;
		MemoryDataReference<double> persons;
		/// <summary>
		/// Maps result column names to offsets and is built once in PrepareModel; looking up a name
		/// that is not in the map throws KeyNotFoundException.
		/// </summary>
		Dictionary<string, int> srMap;
		/// <summary>
		/// Holds a single row, and that row is reallocated on every call, so the array published to
		/// DerivedResults is never written again afterwards.
		/// </summary>
		double[][] derivedData = new double[1][];
		/// <summary>
		/// Every offset stays -1 until PrepareModel resolves it by column name.
		/// </summary>
		int col_persons_hhinc5s = -1;
		int col_persons_female = -1;
		int col_persons_age = -1;
		int col_persons_hchildren = -1;
		int prior_hhinc = -1;
		/// <summary>
		/// Because this starts as null, the first calculation always reports a change, whatever
		/// income value it sees.
		/// </summary>
		bool? prior_houseHasChildren = null;

		public DAPAdultStudent(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
			: base(monteCarlo, modelComponentBase){}

		public override void PrepareModel(){
			base.PrepareModel();
			this.derivedResults = this.DataReferences["DerivedResults"] as MemoryDataReference<double>;
			this.submodelResults = this.DataReferences["SubmodelResults"] as MemoryDataReference<int>;
			this.srMap = this.submodelResults.MapDataOffsets();

			this.persons = this.DataReferences["Persons"] as MemoryDataReference<double>;
			this.col_persons_hhinc5s = this.persons.GetDataOffset("hhinc5s");
			this.col_persons_female = this.persons.GetDataOffset("female");
			this.col_persons_age = this.persons.GetDataOffset("age");
			this.col_persons_hchildren = this.persons.GetDataOffset("hchildren");
        }

        public override bool PerformDerivedValueCalculations()
        {
			// The row length comes from DerivedResults, so that reference must hold at least eight
			// columns for the indices written below.
			this.derivedData[0] = new double[this.derivedResults.GetRowLength()];
			IList<int> submodelResultValues = this.submodelResults.AllData[0] as IList<int>;
			IList personValues = this.persons.AllData[0] as IList;

			//Derived variables
			int nC1_SAH = submodelResultValues[this.srMap["nC1_SAH"]];
			int nC2_SAH = submodelResultValues[this.srMap["nC2_SAH"]];
			int nC3_SAH = submodelResultValues[this.srMap["nC3_SAH"]];
			int nC1_NMT = submodelResultValues[this.srMap["nC1_NMT"]];
			int nC2_NMT = submodelResultValues[this.srMap["nC2_NMT"]];
			int nC3_NMT = submodelResultValues[this.srMap["nC3_NMT"]];
			int nC1_Ext = submodelResultValues[this.srMap["nC1_Ext"]];
			int nC2_Ext = submodelResultValues[this.srMap["nC2_Ext"]];
			int nC3_Ext = submodelResultValues[this.srMap["nC3_Ext"]];
			int nNWA_SAH = submodelResultValues[this.srMap["nNWA_SAH"]];
			int nSen_SAH = submodelResultValues[this.srMap["nSen_SAH"]];
			int nPTW_SAH = submodelResultValues[this.srMap["nPTW_SAH"]];
			int nFTW_SAH = submodelResultValues[this.srMap["nFTW_SAH"]];
			int nNWA_NMT = submodelResultValues[this.srMap["nNWA_NMT"]];
			int nSen_NMT = submodelResultValues[this.srMap["nSen_NMT"]];
			int nPTW_NMT = submodelResultValues[this.srMap["nPTW_NMT"]];
			int nFTW_NMT = submodelResultValues[this.srMap["nFTW_NMT"]];
			int nNWA_Ext = submodelResultValues[this.srMap["nNWA_Ext"]];
			int nSen_Ext = submodelResultValues[this.srMap["nSen_Ext"]];
			int nPTW_Ext = submodelResultValues[this.srMap["nPTW_Ext"]];
			int nFTW_Ext = submodelResultValues[this.srMap["nFTW_Ext"]];

			int hhinc5s = personValues.GetInt(col_persons_hhinc5s);
			// Only a female code of exactly 0 counts as male; any other value, including 2, counts
			// as not male.
			bool male = personValues.GetInt(col_persons_female) == 0 ? true : false;
			bool houseHasChildren = personValues.GetInt(col_persons_hchildren) > 0 ? true : false;
			// This must be computed before the prior values are overwritten at the end; it
			// compares only income and children, not the submodel counts.
			bool changedDerivedResults = this.prior_hhinc != hhinc5s || this.prior_houseHasChildren == null || this.prior_houseHasChildren.Value != houseHasChildren;

			// Low-income flag: hhinc5s 1 (or 0) gives 1, while 2 or more gives 0.
			this.derivedData[0][0] = hhinc5s > 1 ? 0 : 1;
			this.derivedData[0][1] = personValues.GetInt(this.col_persons_hchildren) > 0 ? 1 : 0;
			this.derivedData[0][2] = male ? 1 : 0;
			this.derivedData[0][3] = personValues.GetInt(this.col_persons_age) > 5 ? 1 : 0;
			// Set only for a male when the C2 or C3 non-mandatory count is positive; for example
			// male with nC2_NMT 0 and nC3_NMT 1 gives 1.
			this.derivedData[0][4] = male == true && nC2_NMT + nC3_NMT > 0 ? 1 : 0;
			this.derivedData[0][5] = nC2_NMT + nC3_NMT + nFTW_NMT + nPTW_NMT + nNWA_NMT + nSen_NMT > 0 ? 1 : 0;
			this.derivedData[0][6] = nC2_SAH + nC3_SAH + nPTW_SAH + nNWA_SAH + nSen_SAH + nFTW_SAH > 0 ? 1 : 0;
			this.derivedData[0][7] = nC2_Ext + nC3_Ext + nPTW_Ext + nNWA_Ext + nSen_Ext + nFTW_Ext > 0 ? 1 : 0;

			// The priors are updated only after publishing, so the next call compares against this
			// person's values.
			this.derivedResults.AllData = this.derivedData;
			this.prior_houseHasChildren = houseHasChildren;
			this.prior_hhinc = hhinc5s;
			return changedDerivedResults;
        }
    }
}
