/*
 * Builds the output first-tour and second-tour tables by copying each tour record, appending a
 * distH2Work column and filling in missing destinations and home-to-work distances from
 * destination tables. Run makes two passes, FirstTours into OutputFirstTours and SecondTours into
 * OutputSecondTours, each with its own list of destination tables gathered by name suffix. Source
 * and destination readers are advanced together one home zone at a time: GetDataForNextZone
 * collects the source records of a zone and GetDataForMatchingZone pulls each destination table's
 * records for that same zone. Rows for a zone are buffered and then written, and the output file
 * and readers are closed in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using ModelComponent;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Data assembly component whose work is all in Run; the constructor only passes its base on.
    /// </summary>
    public class PreTODDataAssembly : DataAssemblyComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PreTODDataAssembly(DataAssemblyComponentBase dacBase)
            : base(dacBase)
        {
        }

        public override int Run()
        {
            // Index 0 is the first-tour pass and index 1 the second; these arrays and
            // destinationDataRef are all indexed by the same pass number i.
            var fullToursRef = new[] {DataReferences["FirstTours"] as DbfDataReference,
                                         DataReferences["SecondTours"] as DbfDataReference};
            var fullOutputToursRef = new[] { DataReferences["OutputFirstTours"] as DbfDataReference,
                                             DataReferences["OutputSecondTours"] as DbfDataReference};

            // Get the destinations for work and school tours
            var firstDestinationDataRef = new List<DbfDataReference>();
            var secondDestinationDataRef = new List<DbfDataReference>();
            var destinationDataRef = new[] { firstDestinationDataRef, secondDestinationDataRef };
            // A reference whose name ends in FirstTourDestinations or SecondTourDestinations joins
            // that pass's list in dictionary enumeration order, and that order fixes the reader
            // indices used below, including which table is searched first.
            foreach (IDataReference dr in DataReferences.Values)
            {
                if (dr.Name.EndsWith(@"FirstTourDestinations")) {
                    firstDestinationDataRef.Add(dr as DbfDataReference);
                } else if (dr.Name.EndsWith(@"SecondTourDestinations")) {
                    secondDestinationDataRef.Add(dr as DbfDataReference);
                }
            }

            // Column indices for Work and University tours
            int col_personId = fullToursRef[0].GetDataOffset("personId");
            // Offsets are read from the first-tour table only and reused in the second pass, so
            // both tour tables need the same column layout.
            int col_persTourId = fullToursRef[0].GetDataOffset("persTourId");
            int col_origin = fullToursRef[0].GetDataOffset("homeZoneId");
            int col_destination = fullToursRef[0].GetDataOffset("destZoneId");
            int col_purpose = fullToursRef[0].GetDataOffset("tourPurp");

            // Destination columns
            int col_destination_personId = destinationDataRef[0][0].GetDataOffset("personId");
            // Taken from the first destination table of the first pass and applied to every
            // destination table in both passes.
            int col_destination_persTourId = destinationDataRef[0][0].GetDataOffset("persTourId");
            int col_destination_origin = destinationDataRef[0][0].GetDataOffset("homeZoneId");
            int col_destination_dest = destinationDataRef[0][0].GetDataOffset("destZoneId");

            // The distance offset comes from the WorkFirstTourDestinations layout but is used on
            // records of whichever table col_University points to; col_distance is the column's
            // place in the output row.
            int col_source_distance = DataReferences["WorkFirstTourDestinations"].GetDataOffset("distH2Work");
            int col_distance = fullOutputToursRef[0].GetDataOffset("distH2Work");


            DbfDataReference fullTours = null, fullOutputTours = null;

            // Add Distance column to both rostars that are being constructer:
            // Output Work and School FirstTours

            // Create a list of column definitions that is a copy from the existing columns (assumption is that most columns of fullTours should be retained).
            List<DbfDataReference.ColumnDefinition> destColSpecs = fullToursRef[0].ColumnSpecs;
            // The new column goes after all existing ones, so source columns keep their positions
            // and the copy loop can use destColSpecs[j] for source column j.
            destColSpecs.Add(new DbfDataReference.ColumnDefinition("distH2Work", DbfDataReference.ColumnDefinition.DbfDataType.Float, 7, 2));

            // Source columns 0 to sourceRowLength - 1 are copied one to one into rows of
            // destRowLength; output columns beyond the source are padded.
            int sourceRowLength = fullToursRef[0].GetRowLength();
            int destRowLength = fullOutputToursRef[0].GetRowLength();
            // Stays -1 until a destination table whose name starts with Work is opened; it then
            // holds that reader's index, and with several such tables the last one wins.
            int col_University = -1;

            for (int i = 0; i < fullToursRef.Length; i++)
            {
                fullTours = fullToursRef[i];
                fullOutputTours = fullOutputToursRef[i];

                // Open the files for both, reading and writing
                List<DbfDataReferenceEnumerator> destReader = null;
                try
                {
                    // Opened with the widened column list before any destination reader is
                    // created.
                    fullOutputTours.OpenFileForWriting(destColSpecs);
                    destReader = new List<DbfDataReferenceEnumerator>();
                    foreach (DbfDataReference d in destinationDataRef[i])
                    {
                        destReader.Add(d.GetEnumerator() as DbfDataReferenceEnumerator);
                        if (d.Name.StartsWith("Work", StringComparison.CurrentCultureIgnoreCase))
                            col_University = destReader.Count - 1;
                    }
                    using (var sourceReader = fullTours.GetEnumerator() as DbfDataReferenceEnumerator)
                    {
                        // Read data into reusable object array
                        IList nextSrcRec = null, nextDestRec;
                        List<IList> srcRecords;
                        var destRecords = new List<IList>();
                        var destEOF = new List<bool>();
                        // Per destination reader, the records read for the current zone; an entry
                        // is replaced for each zone only while that reader still has data.
                        var allDestRecords = new List<IList>[destReader.Count];  // all the records for the "primary" destination, e.g. "Work"
                        for (int j = 0; j < destReader.Count; j++ )
                        {
                            destRecords.Add(null);
                            destEOF.Add(false);
                        }
                        int? currentZone;
                        do
                        {
                            // The lookahead record returned by the previous call is handed back so
                            // the next zone group starts from it, and the loop ends once no
                            // lookahead remains.
                            IList lastSrcRec = nextSrcRec;
                            srcRecords = GetDataForNextZone(lastSrcRec, sourceReader, col_origin, out nextSrcRec, out currentZone);

                            // A zone with no source records writes nothing.
                            if (srcRecords.Count > 0)
                            {

                                for (int j = 0; j < destReader.Count; j++ ) // we need to stay in sync!
                                {
                                    var destReader_i = destReader[j];
                                    var lastRec = destRecords[j];
                                    var allRecs_i = new List<IList>();
                                    nextDestRec = destRecords[j];
                                    // A reader that returned a null lookahead is marked as
                                    // finished and not read again; its allDestRecords entry is
                                    // left as it was.
                                    if (!destEOF[j])
                                    {
                                        // Reads this reader's records for currentZone, matched on
                                        // its homeZoneId column, passing and returning a lookahead
                                        // record the same way as the source side.
                                        allRecs_i = GetDataForMatchingZone(lastRec, destReader_i, col_destination_origin, out nextDestRec, currentZone.Value);
                                        destRecords[j] = nextDestRec;
                                        allDestRecords[j] = allRecs_i;
                                        if (destRecords[j] == null)
                                        {
                                            destEOF[j] = true;
                                        }
                                    }
                                }

                                var rowBuffer = new List<object[]>();
                                foreach (var sourceRecord in srcRecords)
                                {
                                    Predicate<IList> f = null;
                                    // Retrieve original work tour (usually a copy from estimation or alternatives data
                                    int personId = Convert.ToInt32(sourceRecord[col_personId]);
                                    int persTourId = Convert.ToInt32(sourceRecord[col_persTourId]);
                                    object[] rowData = new object[destRowLength];

                                    int j;
                                    // Columns with NDecimals 0 are stored as Int32 and the rest
                                    // rounded to their decimals, e.g. 3.456 in a two-decimal
                                    // column becomes 3.46.
                                    for (j = 0; j < sourceRowLength; j++)
                                    {
                                        // Round if this is a float
                                        if (destColSpecs[j].NDecimals == 0)
                                            rowData[j] = Convert.ToInt32(sourceRecord[j]);
                                        else
                                            rowData[j] = Math.Round(Convert.ToDouble(sourceRecord[j]), destColSpecs[j].NDecimals);
                                    }

                                    // Leaves distH2Work at 0 whenever no distance match is found
                                    // below.
                                    for (; j < destRowLength; j++) // set additinoal columns to 0
                                        rowData[j] = 0;

                                    // A destZoneId of -1 marks a tour whose destination is taken
                                    // from the destination tables.
                                    int destZone = Convert.ToInt32(sourceRecord[col_destination]);
                                    rowData[col_destination] = destZone;


                                    var destRecord = new List<IList>();
                                    if (destZone == -1)
                                    {
                                        // Tables are searched in reader order and the first record
                                        // with the same personId and persTourId supplies
                                        // destZoneId; if none matches, -1 stays in the row.
                                        for (int k = 0; k < destReader.Count; k++)
                                        {
                                            destRecord = allDestRecords[k];

                                            // The predicate is built once per source record and
                                            // reused for every table.
                                            if (f == null)
                                            {
                                                f = x => Convert.ToInt32(x[col_destination_personId]) == personId  // look for match in person Id and persTourId
                                                                    && Convert.ToInt32(x[col_destination_persTourId]) == persTourId;
                                            }
                                            IList a = destRecord.Find(f);
                                            if (a != null)
                                            {
                                                rowData[col_destination] =  Convert.ToInt32(a[col_destination_dest]);
                                                break;
                                            }
                                        }
                                    }

                                    // Find a matching work tour for the current work tour
                                    IList destRec = allDestRecords[col_University].Find(x =>
                                                  Convert.ToInt32(x[col_destination_personId]) == personId && Convert.ToInt32(x[col_destination_persTourId]) == persTourId);

                                    // The distance is looked up only in the table at
                                    // col_University, on the same personId and persTourId; without
                                    // a match it stays 0.
                                    if (destRec != null)
                                    {
                                        rowData[col_distance] = Convert.ToDouble(destRec[col_source_distance]);
                                    }

                                    rowBuffer.Add(rowData);
                                }

                                // CommitData (bulk mode) flush data buffer
                                foreach (var rowData in rowBuffer)
                                {
                                    // Written only after every record of the zone has been built,
                                    // one call per row in source order.
                                    fullOutputTours.WriteRecord(rowData);
                                }
                            }

                        } while (nextSrcRec != null);
                    }
                }
                finally
                {
                    // Runs even when reading throws, so the output file is closed and the opened
                    // destination readers disposed before the next pass or exit.
                    fullOutputTours.CloseFile();
                    foreach (var d in destReader)
                    {
                        d.Dispose();
                    }
                }
            }

            // Returns 0 whenever both passes finish; nothing is caught here, so any exception
            // propagates to the caller.
            return 0;
        }
    }
}
