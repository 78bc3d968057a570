/*
 * Computes derived values for a multinomial submodel. PrepareModel must run first to bind the data
 * references and find the persons column offsets. Each PerformDerivedValueCalculations call then
 * reads the first persons row, writes a fresh derived row and reports whether household inputs
 * changed since the previous call.
 */
using ModelFramework;
using System.Collections;
using ListExtensions = ModelFramework.Extensions.IListExtensions;
using DataReferenceExtensions = ModelFramework.Extensions.DataReferenceExtensions;
namespace ModelComponent
{
    /// <summary>
    /// Class to hold cached derived values for second child DAPpatt
    /// </summary>
    public class DAPChild2 : DAPMultinomialSubmodel
    {

        MemoryDataReference<int> submodelResults;
        MemoryDataReference<double> derivedResults;
        MemoryDataReference<double> persons;
        double[][] derivedData = new double[1][];
        int col_persons_hchild2 = -1;
        int col_persons_hchild3 = -1;
        int col_persons_ageCat = -1;
        int col_persons_hhinc5s = -1;
        /// <summary>
        /// Inputs from the previous call; the -1 start makes the first call report a change unless
        /// the data itself holds -1.
        /// </summary>
        int prior_nC23 = -1;
        int prior_hhinc = -1;

        public DAPChild2(IMonteCarlo monteCarlo, ModelComponentBase modelComponentBase)
            : base(monteCarlo, modelComponentBase)
        {
        }

        public override void PrepareModel()
        {
            base.PrepareModel();
            derivedResults = DataReferences["DerivedResults"] as MemoryDataReference<double>;
            submodelResults = DataReferences["SubmodelResults"] as MemoryDataReference<int>;
            persons = DataReferences["Persons"] as MemoryDataReference<double>;
            col_persons_hchild2 = DataReferenceExtensions.GetDataOffset(persons, "hchild2");
            col_persons_hchild3 = DataReferenceExtensions.GetDataOffset(persons, "hchild3");
            col_persons_ageCat = DataReferenceExtensions.GetDataOffset(persons, "age");
            col_persons_hhinc5s = DataReferenceExtensions.GetDataOffset(persons, "hhinc5s");


        }

        public override bool PerformDerivedValueCalculations()
        {
            // A new array each call, sized to the derived row length, so no values from the
            // previous row carry over.
            int rowLength = DataReferenceExtensions.GetRowLength(derivedResults);
            double[] derivedResultsThisRow = new double[rowLength];
            derivedData[0] = derivedResultsThisRow;
            int[] submodelResultsRow = submodelResults.AllData[0] as int[];
            IList personsRow = persons.AllData[0] as IList;
            int nc123 = ListExtensions.GetInt(personsRow, col_persons_hhinc5s);
            int nc2 = ListExtensions.GetInt(personsRow, col_persons_hchild2);
            int nc3 = ListExtensions.GetInt(personsRow, col_persons_hchild3);
            // True when the hchild2 plus hchild3 sum or the hhinc5s value differs from the
            // previous call.
            bool recalcDurables = (prior_nC23 != (nc2 + nc3) || nc123 != prior_hhinc);
            //need to recalc if this is a new HH
            derivedResultsThisRow[0] = nc123 <= 2 ? 1 : 0;
            // Example: hhinc5s 4, hchild2 1, hchild3 2 gives slots 0 to 2 as 0, 1, 3; slot 3 is 1
            // only for age category 3.
            derivedResultsThisRow[1] = nc123 == 4 ? 1 : 0;
            derivedResultsThisRow[2] = nc2 + nc3;
            derivedResultsThisRow[3] = (ListExtensions.GetInt(personsRow, col_persons_ageCat) == 3) ? 1 : 0;//adult
            derivedData[0] = derivedResultsThisRow;
            // Replaces the derived data with this single row so later reads of DerivedResults see
            // these values.
            derivedResults.AllData = derivedData;
            // Updated only after the comparison above, so the next call compares against this
            // call's inputs.
            prior_hhinc = nc123;
            prior_nC23 = nc2 + nc3;
            return (recalcDurables);
        }
    }
}
