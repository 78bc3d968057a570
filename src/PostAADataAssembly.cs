using System;
using ModelFramework;
using System.Collections;
using System.Linq;
using ModelFramework.Extensions;
using System.Collections.Generic;

namespace ModelComponent
{
/// <summary>
/// Acts as an intermediate between the individual components so that
/// each child day activity pattern/person type submodel uses only
/// the data it needs.
/// 
/// Also generates the child-only columns pchild5 and pchild1; their values depend on ctype as follows:
///     pchild5=1 when ctype=5, else 0
///     pchild1=1 when ctype=1, else 0
/// </summary>
public class PostAADataAssembly:DataAssemblyComponent
{
    public PostAADataAssembly(DataAssemblyComponentBase dacBase)
        : base(dacBase) { }

    private int col_persons_hhId;
    private int col_persons_hhZon;
    private int col_persons_ptype2;
    private int col_persons_age;
    private int col_persons_ctype;    
    private int col_persons_gender;

    private int col_cars_nCars;
    private int col_cars_noCarsInHH;
    private int col_cars_WkGtCarGt0;
    
    
    public override int Run()
    {
        DbfDataReference persons = DataReferences["Persons"] as DbfDataReference;
        IDataReference ncarsAA = DataReferences["NCarsFromAA"];

        var outputChildren = DataReferences["OutputChildren"] as DbfDataReference;
        var outputAdults = DataReferences["OutputAdults"] as DbfDataReference;

        //get offsets of relevant columns for merging household cars with persons who are from those households
        col_persons_hhId = persons.GetDataOffset("hhid");
        col_persons_hhZon = persons.GetDataOffset("hhzon");
        col_cars_nCars = ncarsAA.GetDataOffset("nCars");
        col_cars_noCarsInHH = ncarsAA.GetDataOffset("noCarsInHH");
        col_cars_WkGtCarGt0 = ncarsAA.GetDataOffset("WkGtCarGt0");
        //get offsets for other person data used in calculations (needed to prepare data for child submodel)
        col_persons_ptype2 = persons.GetDataOffset("ptypeDAP");
        col_persons_age = persons.GetDataOffset("age");
        col_persons_ctype = persons.GetDataOffset("ctype");
        col_persons_gender = persons.GetDataOffset("gender");

        IList carsData = ncarsAA.AllData;
        // Indexes the car rows by their first column, the household id. A repeated id makes Add
        // throw.
        Dictionary<int, int> dictAACarsIndex = new Dictionary<int, int>(carsData.Count);
        for (int i = 0; i < carsData.Count; i++)
        {
            var cd = carsData[i] as IList;
            dictAACarsIndex.Add(Convert.ToInt32(cd[0]), i);
        }

        int personDataCount = persons.DataNames.Count;
        using (DbfDataReferenceEnumerator enumPersons = persons.GetEnumerator() as DbfDataReferenceEnumerator)
        {
            #region Initialize the Output Put Adult and Children Files

            //initialize sorting comparer objects and output files
            List<ModelFramework.DbfDataReference.ColumnDefinition> adultColDefs = persons.ColumnSpecs;
            // ColumnSpecs is extended in place, so the adult layout is the person columns followed
            // by the three car columns.
            adultColDefs.Add(new ModelFramework.DbfDataReference.ColumnDefinition("nCars",
                ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0));
            adultColDefs.Add(new ModelFramework.DbfDataReference.ColumnDefinition("noCarsInHH",
                ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0));
            adultColDefs.Add(new ModelFramework.DbfDataReference.ColumnDefinition("WkGtCarGt0",
                ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0));

            outputAdults.OpenFileForWriting(adultColDefs);

            //add child-only output columns after writing person data or else that data won't exist
            int personsNextColumnIndex = adultColDefs.Count;
            adultColDefs.Add(new ModelFramework.DbfDataReference.ColumnDefinition("pchild5", 
                ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0));
            adultColDefs.Add(new ModelFramework.DbfDataReference.ColumnDefinition("pchild1",
                ModelFramework.DbfDataReference.ColumnDefinition.DbfDataType.Number, 1, 0));
            // The child file reuses the same list, so it gets every adult column plus pchild5 and
            // pchild1.
            outputChildren.OpenFileForWriting(adultColDefs);

            //initialize custom sorting objects to data files, whose columns are now defined
            ComparerForIListSort childrenDataSortComparer = GetChildrenSortComparer(outputChildren);
            ComparerForIListSort adultDataSortComparer = GetAdultsSortComparer(outputAdults);
            #endregion

            #region Process input file and write has data for output files im this loop
            int zoneNumPrior = -1;
            IList person = null;
            List<object[]> personsForZone = new List<object[]>();
            List<object[]> adultsForZone = new List<object[]>();

            //only need to read in the persons data
            while (enumPersons.MoveNext())
            {
                person = enumPersons.Current as IList;

                int zone = Convert.ToInt32(person[col_persons_hhZon]);
                if (zone != zoneNumPrior)
                {	//new zone: output data from the previous zone
                    // Flushes the previous zone. On the first row both lists are empty and nothing
                    // is written.
                    WriteSortedData(personsForZone, outputChildren, childrenDataSortComparer);
                    WriteSortedData(adultsForZone, outputAdults, adultDataSortComparer);

                    personsForZone = new List<object[]>();
                    adultsForZone = new List<object[]>();
                    zoneNumPrior = zone;
                }

                // Sized for the child layout, so the array is also long enough for adults, whose
                // extra two trailing elements stay null.
                object[] tempData = new object[adultColDefs.Count];
                GenerateCommonRowData(person, dictAACarsIndex, carsData, tempData);

                var ptype2 = Convert.ToInt32(person[col_persons_ptype2]);
                ptype2 = Convert.ToInt32(person[col_persons_ptype2]);
                // Person types above 3 go to the adult file; types 1 to 3 are children and also
                // get the derived columns.
                if (ptype2>3)
                    adultsForZone.Add(tempData);
                else
                {
                    PopulateDerivedColumns(person, personsNextColumnIndex, tempData);
                    personsForZone.Add(tempData);
                }
            }
            // Writes the last zone, which no zone change inside the loop would flush.
            WriteSortedData(personsForZone, outputChildren, childrenDataSortComparer);
            WriteSortedData(adultsForZone, outputAdults, adultDataSortComparer);
            #endregion
        }
        //close write files
        outputChildren.CloseFile();
        outputAdults.CloseFile();

        return 0;

    }

    /// <summary>
    /// Add derived attributes such as nCars (number of cars belonging to household), etc.
    /// </summary>
    /// <param name="person">Person attribute data to use in calculations</param>
    /// <param name="nCarsDict">dictionary object containing index number to read into cars data (ncarsAA)</param>
    /// <param name="carsData">Cars data as read from output cars data ("nCars") file</param>
    /// <param name="data">Combined data for person and cars</param>
    private void GenerateCommonRowData(IList person, 
        Dictionary<int, int> nCarsDict, IList carsData, object[] data)
    {
        int newColOffset = 0;
        //copy person data first
        foreach (var val in person)
            data[newColOffset++] = val;

        //merge data with cars
        int hhId = Convert.ToInt32(person[col_persons_hhId]);
        // A household with no car row makes the dictionary lookup throw KeyNotFoundException.
        IList carsLine = carsData[nCarsDict[hhId]] as IList;
        data[newColOffset++] = Convert.ToInt32(carsLine[col_cars_nCars]);
        data[newColOffset++] = Convert.ToInt32(carsLine[col_cars_noCarsInHH]);
        data[newColOffset++] = Convert.ToInt32(carsLine[col_cars_WkGtCarGt0]);
    }

    /// <summary>
    /// generates two child-only columns needed to run a child submodel Run()
    /// </summary>
    private void PopulateDerivedColumns(IList person, int personDataCount, object[] dataHolder)
    {
        //index with new column in it 
        int scol = personDataCount;
        
        int ctype = Convert.ToInt32(person[col_persons_ctype]);        
        dataHolder[scol++] = ctype == 5 ? 1 : 0;
        dataHolder[scol++] = ctype == 1 ? 1 : 0;
    }

    private ComparerForIListSort GetChildrenSortComparer(IDataReference outputChildren)
    {
        var comparer = new ComparerForIListSort(new List<KeyValuePair<int, bool>>() 
            {
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("hhid"), true),
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("hhinc5s"), true), //descending sort
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("age"), true), 
            });
        return comparer;
    }

    private ComparerForIListSort GetAdultsSortComparer(IDataReference outputChildren)
    {
        var comparer = new ComparerForIListSort(new List<KeyValuePair<int, bool>>() 
            {
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("hhinc5s"), true), //descending sort
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("ptype"), true),
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("age"), true), 
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("female"), true),  
                new KeyValuePair<int, bool>(outputChildren.GetDataOffset("hhid"), true),               
            });
        return comparer;
    }

    /// <summary>
    /// Sort the data matching zone, then write it to designated output file
    /// </summary>
    private void WriteSortedData(List<object[]> personsForZone, DbfDataReference output, ComparerForIListSort sortComparer)
    {
        if (personsForZone.Count == 0) //no persons to write for the current zone
            return;

        // Sorting is skipped for a single row, since one row is already in order.
        if (personsForZone.Count > 1)
            personsForZone.Sort(sortComparer.Compare);

        foreach (var personLine in personsForZone)
            output.WriteRecord(personLine);
    }
}
}
