/*
 * Builds a per-person day summary for a downstream model by walking DAP records one home zone at a
 * time and joining each person's tours from two tour tables and a school-escort table of the same
 * zone. Each DAP record is copied into the output through a column map. The person's tours are
 * then placed in a PersonTourDaySlots, whose bitwise-encoded used, arrival and departure slots are
 * written along with a tour count. All four inputs are chunked on homeZoneId, so the tour readers
 * are asked for the zone the DAP chunker has just returned. Escort tours are added only if they
 * fit, and the ones that don't are counted and reported at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
	public class PreFJTDataAssembly : DataAssemblyComponent
	{
    public PreFJTDataAssembly(DataAssemblyComponentBase dacBase)
      : base(dacBase)
    { }
		
    // join and summarize tour data required by person day model
    // output a new data file containing person information 
    // and 1) number of tours, 2) encoded time period use
    public override int Run()
    {
      // One helper instance serves both the per-person dictionary building and the mapped copy of
      // DAP fields into each output row.
      Utils.Utils tourDapUtil = new Utils.Utils();
      int ndcount;

      // load person-to-day activity
      DbfDataReference peopleDays1DataRef = DataReferences["TodToursDAPFirst"] as DbfDataReference;
      var peopleDays1Chunker = new DbfDataChunker(peopleDays1DataRef,
         peopleDays1DataRef.GetDataOffset("homeZoneId"));
      // These offsets are also used to read TodToursDAPSecond rows, so both tour files are read
      // with the same column positions.
      int person1IndToursFile = peopleDays1DataRef.GetDataOffset("personId");
      int person1IndToursArrive = peopleDays1DataRef.GetDataOffset("arrival");
      int person1IndToursDepart = peopleDays1DataRef.GetDataOffset("departure");

      DbfDataReference peopleDays2DataRef = DataReferences["TodToursDAPSecond"] as DbfDataReference;
      var peopleDays2Chunker = new DbfDataChunker(peopleDays2DataRef,
        peopleDays2DataRef.GetDataOffset("homeZoneId"));

      DbfDataReference schoolEscortTloursDataRef = DataReferences["SchoolEscortTours"] as DbfDataReference;
      var schoolEscortChunker = new DbfDataChunker(schoolEscortTloursDataRef,
        schoolEscortTloursDataRef.GetDataOffset("homeZoneId"));

      int col_esc_personId = schoolEscortTloursDataRef.GetDataOffset("personId");
      int col_esc_tourPurp = schoolEscortTloursDataRef.GetDataOffset("tourPurp");
      int col_esc_arrival = schoolEscortTloursDataRef.GetDataOffset("arrival");
      int col_esc_departure = schoolEscortTloursDataRef.GetDataOffset("departure");

      //load dap records and offsets
      DbfDataReference dapDataRef = DataReferences["DAP"] as DbfDataReference;
      var dapChunker = new DbfDataChunker(dapDataRef, 
        dapDataRef.GetDataOffset("homeZoneId"));
      int dapPersonIndColumn = dapDataRef.GetDataOffset("personId");

      // prepare output data file
		  DbfDataReference perModeledDataRef = DataReferences["PersonModeledData"] as DbfDataReference;

      // define output columns
      var outColumns = new List<DbfDataReference.ColumnDefinition>();
      outColumns.Add(new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("DAPId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("tourCount", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("slotsUsed", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 16, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("slotsArriv", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 16, 0));
      outColumns.Add(new DbfDataReference.ColumnDefinition("slotsDeprt", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 16, 0));
      // loop through day activity by home zone to avoid unnecessary reads
      // calculate encoded time use fields and create output record
      UInt64 slotsArriv = 0;
      UInt64 slotsDeprt = 0;
      UInt64 slotsUsed = 0;
      try
      {
        // The output must be opened with its column list before its offsets can be looked up; the
        // finally block closes it even if processing throws.
        perModeledDataRef.OpenFileForWriting(outColumns);
        int col_tourCount = perModeledDataRef.GetDataOffset("tourCount");
        int col_slotsUsed = perModeledDataRef.GetDataOffset("slotsUsed");
        int col_slotsArriv = perModeledDataRef.GetDataOffset("slotsArriv");
        int col_slotsDeprt = perModeledDataRef.GetDataOffset("slotsDeprt");

        // map destination columns
        int?[] destMap = perModeledDataRef.MapDestinationColumnsFromSource(dapDataRef);

        List<IList> dapChunk = null;
        int? homeZoneId = null;
        int outcount = 0;

        int conflicts = 0;
        // Fills dapChunk and homeZoneId by reference with the next zone's DAP records; the loop
        // ends when the chunker returns false.
        while (dapChunker.GetNextChunk(ref dapChunk, ref homeZoneId))
        {
          List<IList> persons1IndToursXzone = peopleDays1Chunker.GetMatchingChunk(homeZoneId.Value);
          List<IList> persons2IndToursXzone = peopleDays2Chunker.GetMatchingChunk(homeZoneId.Value);
          List<IList> schoolEscortToursXzone = schoolEscortChunker.GetMatchingChunk(homeZoneId.Value); 

          // Grouping the zone's tours by personId lets each person's tours be looked up directly
          // instead of scanning the whole zone chunk per person.
          Dictionary<int, List<IList>> daysPeople1 = tourDapUtil.CreateDictionaryFromList(persons1IndToursXzone, person1IndToursFile);
          Dictionary<int, List<IList>> daysPeople2 = tourDapUtil.CreateDictionaryFromList(persons2IndToursXzone, person1IndToursFile);
          
          // One buffer is reused for every person in the zone; the mapped fields and the four
          // computed columns are reassigned on each pass before writing.
          object[] outRecord = new object[outColumns.Count];
          foreach (IList record in dapChunk)
          {
            outcount++;
            // Reset per person, so the written tourCount covers only this person's accepted tours.
            ndcount = 0;   // scheduled tours
            int personId = Convert.ToInt32(record[dapPersonIndColumn]);

            tourDapUtil.CopyMappedDataFromSource(outRecord, destMap, record);

            // A fresh slot map per person keeps one person's tours from blocking another's.
            PersonTourDaySlots personTourDay = new PersonTourDaySlots();

            // get records for tours
            List<IList> persTours = daysPeople1.ContainsKey(personId) ? 
              daysPeople1[personId] : new List<IList>(0); 
            // Tours from the two tour tables are added without a fit check, and each one is
            // counted.
            foreach (IList pTour in persTours)
            {
              TimeSlot pArrive = Convert.ToDouble(pTour[person1IndToursArrive]).ToTimeSlotFrom24HrTime();
              TimeSlot pDepart = Convert.ToDouble(pTour[person1IndToursDepart]).ToTimeSlotFrom24HrTime();
              personTourDay.AddTour(pArrive, pDepart);
              ndcount++;
            }
            persTours = daysPeople2.ContainsKey(personId) ?
              daysPeople2[personId] : new List<IList>(0); 
            foreach (IList pTour in persTours)
            {
              TimeSlot pArrive = Convert.ToDouble(pTour[person1IndToursArrive]).ToTimeSlotFrom24HrTime();
              TimeSlot pDepart = Convert.ToDouble(pTour[person1IndToursDepart]).ToTimeSlotFrom24HrTime();
              personTourDay.AddTour(pArrive, pDepart);
              ndcount++;
            }

            // test escort tours individually for collisions
            List<IList> escortRecords = schoolEscortToursXzone.FindAll(x => Convert.ToInt32(x[col_esc_personId]) == personId
              && OutingPurposes.SchoolEscort == (OutingPurposes)x[col_esc_tourPurp]);
            // Only this person's rows with the SchoolEscort purpose reach here, found by a linear
            // scan of the zone's escort chunk.
            foreach (IList pTour in escortRecords)
            {
              TimeSlot pArrive = Convert.ToDouble(pTour[col_esc_arrival]).ToTimeSlotFrom24HrTime();
              TimeSlot pDepart = Convert.ToDouble(pTour[col_esc_departure]).ToTimeSlotFrom24HrTime();
              // An escort tour that can't fit the slots already taken is skipped and counted as a
              // conflict rather than added; for example, with two earlier tours and one rejected
              // escort, tourCount is 2 and conflicts rises by 1.
              if (personTourDay.CanAddTour((int)pArrive, (int)pDepart))
              {
                personTourDay.AddTour(pArrive, pDepart);
                ndcount++;
              }
              else
                conflicts++;
            }
            // Overwrites the three encoded values declared outside the loop, so nothing from the
            // previous person survives.
            personTourDay.ExportBitwiseEncodedValues(out slotsUsed, out slotsArriv, out slotsDeprt);

            outRecord[col_slotsUsed] = slotsUsed;
            outRecord[col_slotsArriv] = slotsArriv;
            outRecord[col_slotsDeprt] = slotsDeprt;
            outRecord[col_tourCount] = ndcount;

            perModeledDataRef.WriteRecord(outRecord);

            // Prints progress at every 100,000th person, such as the 200,000th.
            if (outcount % 100000 == 0)
              Console.WriteLine("{0} persons processed prefjt", outcount);

          }
        }
        // The total covers rejected escort tours across all zones.
        Console.WriteLine("Number of conflicting tours that could not be added = {0}", conflicts);
      }
      finally
      {
        perModeledDataRef.CloseFile();
      }
      // The return value is 0 whenever the method finishes without throwing.
      return 0;
		}
	}
}
