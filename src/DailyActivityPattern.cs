using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModelComponent.Extensions;
using ModelFramework;
using ModelFramework.Extensions;

namespace ModelComponent
{
    /// <summary>
    /// Daily activity pattern of every person. For each household, each member's pattern is chosen by
    /// the submodel of the member's person type (subModels keyed by PersonType name, e.g. "FullTimeWorker"),
    /// and the mandatory tours that the pattern implies are written to the first and second tour files.
    /// A person whose type has no submodel gets the pattern None and no tours.
    /// </summary>
    public class DailyActivityPattern : MultiModelComponent
    {
        /// <summary>
        /// Purpose of each row offset of <see cref="ToursBySelectedDAP"/>.
        /// </summary>
        public static readonly OutingPurposes[] PurposeByRowOffsetInToursBySelectedDAP =
            { OutingPurposes.School, OutingPurposes.Work, OutingPurposes.University };

        /// <summary>
        /// Number of tours of each purpose that each pattern implies, indexed by DailyActivityPatternEnum;
        /// a person's tours are numbered 1, 2 in this purpose order.
        /// </summary>
        private static readonly int[][] ToursBySelectedDAP =
        {
            new[] { 0, 0, 0 }, // None
            new[] { 0, 1, 0 }, // OneWorkTourNoStops
            new[] { 0, 1, 0 }, // OneWorkTourWithStops
            new[] { 0, 2, 0 }, // TwoWorkToursNoStops
            new[] { 0, 2, 0 }, // TwoWorkToursStopsOnOne
            new[] { 0, 2, 0 }, // TwoWorkToursStopsOnBoth
            new[] { 0, 1, 1 }, // OneUniOneWorkTourNoStops
            new[] { 0, 1, 1 }, // OneUniOneWorkTourStopsOnWorkTour
            new[] { 1, 1, 0 }, // OneSchOneWorkTourNoStops
            new[] { 1, 1, 0 }, // OneSchOneWorkTourStopsOnWorkTour
            new[] { 0, 0, 1 }, // OneUniTour
            new[] { 0, 0, 2 }, // TwoUniTours
            new[] { 1, 0, 0 }, // OneSchoolTour
            new[] { 2, 0, 0 }, // TwoSchoolTours
            new[] { 0, 0, 0 }, // NonMandatoryTravel
            new[] { 0, 0, 0 }, // StayAtHome
            new[] { 0, 0, 0 }, // OutOfArea
            new[] { 0, 0, 0 }, // ExternalTravelOnly
        };

        /// <summary>
        /// SubmodelResults columns are named n&lt;type&gt;_&lt;group&gt;, e.g. nC2_SAH: the number of
        /// household members of that type already given a pattern of that group.
        /// </summary>
        private static readonly Dictionary<string, PersonType> PersonTypeByCountPrefix = new Dictionary<string, PersonType>(StringComparer.OrdinalIgnoreCase)
        {
            { "C1", PersonType.Child1 }, { "C2", PersonType.Child2 }, { "C3", PersonType.Child3 },
            { "NWA", PersonType.NonWorkingAdult }, { "Sen", PersonType.Senior }, { "PTW", PersonType.PartTimeWorker },
            { "FTW", PersonType.FullTimeWorker }, { "AdS", PersonType.AdultStudent }
        };

        private static readonly Dictionary<string, Func<DailyActivityPatternEnum, bool>> PatternGroupByCountSuffix = new Dictionary<string, Func<DailyActivityPatternEnum, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mandatory", dap => dap.IsMandatoryPattern() },
            { "Sch", dap => ToursBySelectedDAP[(int)dap][0] > 0 },
            { "NMT", dap => dap.IsNonmandatoryPattern() },
            { "SAH", dap => dap == DailyActivityPatternEnum.StayAtHome },
            { "OOA", dap => dap == DailyActivityPatternEnum.OutOfArea },
            { "Ext", dap => dap == DailyActivityPatternEnum.ExternalTravelOnly }
        };

        /// <summary>
        /// Keeps the pattern draws apart from those of other components seeded from the person id.
        /// </summary>
        private const int RandomSeedDecouplerOffset = 10;

        /// <summary>
        /// A person type's submodel and how its one-row references are filled.
        /// </summary>
        private class PersonTypeSubmodel
        {
            public DAPSubmodel Model;
            public IMemoryDataReference Persons;
            public int?[] PersonsMap;
            public IMemoryDataReference Zones;      // the home zone's row, when configured
            public int?[] ZonesMap;
            public int[] Counts = new int[0];       // the SubmodelResults row, when configured
            public PersonType[] CountedType;        // per SubmodelResults column
            public Func<DailyActivityPatternEnum, bool>[] CountedGroup;
        }

        private int col_persons_personId = -1;
        private int col_persons_hhid = -1;
        private int col_persons_hhzon = -1;
        private int col_persons_ptype = -1;
        private int col_persons_female = -1;
        private int col_persons_workZoneId = -1;
        private int col_persons_schZoneId = -1;

        public DailyActivityPattern(IMonteCarlo monteCarlo, MultiModelComponentBase mmcBase)
            : base(monteCarlo, mmcBase) { }

        /// <summary>
        /// Reads the persons zone by zone (input sorted by home zone) and writes one OutputDAP row per
        /// person and one tour row per implied tour to OutputFirstTours or OutputSecondTours.
        /// </summary>
        public override int Run()
        {
            var persons = (DbfDataReference)DataReferences["Persons"];
            var outputDap = (DbfDataReference)DataReferences["OutputDAP"];
            var outputTours = new[] { (DbfDataReference)DataReferences["OutputFirstTours"], (DbfDataReference)DataReferences["OutputSecondTours"] };
            MapPersonColumns(persons);

            var submodels = PrepareSubmodels(persons);
            List<int> copiedPersonColumns;
            var tourColumns = GetTourColumnDefs(persons, out copiedPersonColumns);

            int nPersons = 0, nWithoutSubmodel = 0, nTours = 0;
            using (var personsByZone = new DbfDataChunker(persons, col_persons_hhzon))
            using (outputDap.OpenFileForWriting(GetDapColumnDefs()))
            using (outputTours[0].OpenFileForWriting(tourColumns))
            using (outputTours[1].OpenFileForWriting(tourColumns))
            {
                List<IList> personsInZone = null;
                int? zoneId = null;
                while (personsByZone.GetNextChunk(ref personsInZone, ref zoneId))
                {
                    foreach (var household in personsInZone.GroupBy(p => p.GetInt(col_persons_hhid)))
                    {
                        // Members are chosen in PersonType order: each submodel counts only the choices of
                        // types before it (Child3 those of Child2; NonWorkingAdult children; PartTimeWorker
                        // children, non-working adults, seniors and other part-time workers; FullTimeWorker
                        // the same; AdultStudent also full-time workers).
                        var chosen = new List<KeyValuePair<PersonType, DailyActivityPatternEnum>>();
                        foreach (IList person in household.OrderBy(p => p.GetInt(col_persons_ptype)))
                        {
                            var personType = (PersonType)person.GetInt(col_persons_ptype);
                            int personId = person.GetInt(col_persons_personId);
                            var dap = DailyActivityPatternEnum.None;
                            PersonTypeSubmodel submodel;
                            if (submodels.TryGetValue(personType, out submodel))
                            {
                                dap = Choose(submodel, person, zoneId.Value, chosen, personId + RandomSeedDecouplerOffset);
                            }
                            else
                            {
                                nWithoutSubmodel++;
                            }
                            chosen.Add(new KeyValuePair<PersonType, DailyActivityPatternEnum>(personType, dap));

                            outputDap.WriteRecord(new object[] { personId, household.Key, zoneId.Value, (int)dap });
                            nTours += WriteTours(outputTours, person, dap, copiedPersonColumns);
                            nPersons++;
                        }
                    }
                }
            }
            Console.WriteLine("Daily activity patterns: {0} persons, {1} tours, {2} persons of a type with no submodel (pattern None)", nPersons, nTours, nWithoutSubmodel);
            return 0;
        }

        /// <summary>
        /// Fills the submodel's one-row references for this person (SubmodelResults counts the patterns
        /// already chosen for other household members) and runs it.
        /// </summary>
        private DailyActivityPatternEnum Choose(PersonTypeSubmodel submodel, IList person, int zoneId, List<KeyValuePair<PersonType, DailyActivityPatternEnum>> chosen, int randomIndex)
        {
            submodel.Persons.CopyMappedDataFromSource(0, submodel.PersonsMap, person);
            if (submodel.Zones != null)
            {
                submodel.Zones.CopyMappedDataFromSource(0, submodel.ZonesMap, DataReferences["Zones"].AllData[zoneId - 1] as IList);
            }
            for (int i = 0; i < submodel.Counts.Length; i++)
            {
                submodel.Counts[i] = chosen.Count(c => c.Key == submodel.CountedType[i] && submodel.CountedGroup[i](c.Value));
            }
            return (DailyActivityPatternEnum)submodel.Model.Run(randomIndex);
        }

        /// <summary>
        /// Writes the person's tours (persTourId 1, 2) to the first and second tour files; returns their number.
        /// </summary>
        private int WriteTours(DbfDataReference[] outputTours, IList person, DailyActivityPatternEnum dap, List<int> copiedPersonColumns)
        {
            int tourNumber = 0;
            for (int offset = 0; offset < PurposeByRowOffsetInToursBySelectedDAP.Length; offset++)
            {
                OutingPurposes purpose = PurposeByRowOffsetInToursBySelectedDAP[offset];
                for (int n = 0; n < ToursBySelectedDAP[(int)dap][offset]; n++)
                {
                    var row = new List<object>
                    {
                        person.GetInt(col_persons_personId),
                        person.GetInt(col_persons_hhid),
                        tourNumber + 1,
                        person.GetInt(col_persons_hhzon),
                        KnownDestination(person, purpose),
                        (int)purpose,
                        person.GetInt(col_persons_ptype),
                        person.GetInt(col_persons_female) == 1 ? 0 : 1
                    };
                    row.AddRange(copiedPersonColumns.Select(c => person[c]));
                    outputTours[tourNumber++].WriteRecord(row.ToArray());
                }
            }
            return tourNumber;
        }

        /// <summary>
        /// The usual work or school zone for work and school tours; -1 (chosen later) otherwise or when
        /// the person has none.
        /// </summary>
        private int KnownDestination(IList person, OutingPurposes purpose)
        {
            int zone = purpose == OutingPurposes.Work ? person.GetInt(col_persons_workZoneId)
                     : purpose == OutingPurposes.School ? person.GetInt(col_persons_schZoneId)
                     : -1;
            return zone > 0 ? zone : -1;
        }

        /// <summary>
        /// Calls PrepareModel once on every submodel and sets up its one-row Persons, SubmodelResults,
        /// DerivedResults and Zones references (AllZones gets every zone).
        /// </summary>
        private Dictionary<PersonType, PersonTypeSubmodel> PrepareSubmodels(IDataReference persons)
        {
            var result = new Dictionary<PersonType, PersonTypeSubmodel>();
            foreach (var entry in ModelComponents)
            {
                PersonType personType;
                var model = entry.Value as DAPSubmodel;
                if (!Enum.TryParse(entry.Key, out personType) || model == null)
                {
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.CONFIGURATION_ERROR,
                        $"DailyActivityPattern submodel '{entry.Key}' must be keyed by a PersonType name and be a DAP submodel");
                }
                model.PrepareModel();
                var refs = model.DataReferences;
                var submodel = new PersonTypeSubmodel { Model = model };

                submodel.Persons = (IMemoryDataReference)refs["Persons"];
                submodel.Persons.AllocateDataRows(1);
                submodel.PersonsMap = submodel.Persons.MapDestinationColumnsFromSource(persons);

                if (refs.ContainsKey("SubmodelResults"))
                {
                    var results = (MemoryDataReference<int>)refs["SubmodelResults"];
                    results.AllocateDataRows(1);
                    submodel.Counts = results.Data[0];
                    ParseCountColumns(entry.Key, results.DataNames, submodel);
                }
                if (refs.ContainsKey("DerivedResults"))
                {
                    ((IMemoryDataReference)refs["DerivedResults"]).AllocateDataRows(1);
                }
                if (refs.ContainsKey("Zones"))
                {
                    submodel.Zones = (IMemoryDataReference)refs["Zones"];
                    submodel.Zones.AllocateDataRows(1);
                    submodel.ZonesMap = submodel.Zones.MapDestinationColumnsFromSource(DataReferences["Zones"]);
                }
                if (refs.ContainsKey("AllZones"))
                {
                    var allZones = (IMemoryDataReference)refs["AllZones"];
                    var zones = DataReferences["Zones"];
                    allZones.AllocateDataRows(zones.AllData.Count);
                    int?[] map = allZones.MapDestinationColumnsFromSource(zones);
                    for (int z = 0; z < zones.AllData.Count; z++)
                    {
                        allZones.CopyMappedDataFromSource(z, map, zones.AllData[z] as IList);
                    }
                }
                result.Add(personType, submodel);
            }
            return result;
        }

        private static void ParseCountColumns(string submodelKey, IList<string> names, PersonTypeSubmodel submodel)
        {
            submodel.CountedType = new PersonType[names.Count];
            submodel.CountedGroup = new Func<DailyActivityPatternEnum, bool>[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                string[] parts = names[i].Substring(1).Split('_');
                if (!names[i].StartsWith("n") || parts.Length != 2 || !PersonTypeByCountPrefix.TryGetValue(parts[0], out submodel.CountedType[i])
                    || !PatternGroupByCountSuffix.TryGetValue(parts[1], out submodel.CountedGroup[i]))
                {
                    throw new ModelFrameworkException(ModelFrameworkException.Subtype.CONFIGURATION_ERROR,
                        $"SubmodelResults column '{names[i]}' of DailyActivityPattern submodel '{submodelKey}' is not n<{string.Join("|", PersonTypeByCountPrefix.Keys)}>_<{string.Join("|", PatternGroupByCountSuffix.Keys)}>");
                }
            }
        }

        private void MapPersonColumns(IDataReference persons)
        {
            col_persons_personId = persons.GetDataOffset("personId");
            col_persons_hhid = persons.GetDataOffset("hhid");
            col_persons_hhzon = persons.GetDataOffset("hhzon");
            col_persons_ptype = persons.GetDataOffset("ptypeDAP");
            col_persons_female = persons.GetDataOffset("female");
            col_persons_workZoneId = persons.GetDataOffset("workZoneId");
            col_persons_schZoneId = persons.GetDataOffset("schZoneId");
        }

        private static List<DbfDataReference.ColumnDefinition> GetDapColumnDefs()
        {
            return new List<DbfDataReference.ColumnDefinition>
            {
                new DbfDataReference.ColumnDefinition("personId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0),
                new DbfDataReference.ColumnDefinition("hhId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 10, 0),
                new DbfDataReference.ColumnDefinition("homeZoneId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 4, 0),
                new DbfDataReference.ColumnDefinition("DAPId", DbfDataReference.ColumnDefinition.DbfDataType.Numeric, 2, 0)
            };
        }

        /// <summary>
        /// The tour columns, then every Persons column not named like one of them (the person's
        /// attributes that later components read from the tours, e.g. age, nCars, workZoneId).
        /// </summary>
        private static List<DbfDataReference.ColumnDefinition> GetTourColumnDefs(DbfDataReference persons, out List<int> copiedPersonColumns)
        {
            var numeric = DbfDataReference.ColumnDefinition.DbfDataType.Numeric;
            var names = new List<string> { "personId", "hhId", "persTourId", "homeZoneId", "destZoneId", "tourPurp", "personType", "male" };
            var columns = new List<DbfDataReference.ColumnDefinition>
            {
                new DbfDataReference.ColumnDefinition(names[0], numeric, 10, 0),
                new DbfDataReference.ColumnDefinition(names[1], numeric, 10, 0),
                new DbfDataReference.ColumnDefinition(names[2], numeric, 2, 0),
                new DbfDataReference.ColumnDefinition(names[3], numeric, 4, 0),
                new DbfDataReference.ColumnDefinition(names[4], numeric, 4, 0),
                new DbfDataReference.ColumnDefinition(names[5], numeric, 4, 0),
                new DbfDataReference.ColumnDefinition(names[6], numeric, 1, 0),
                new DbfDataReference.ColumnDefinition(names[7], numeric, 1, 0)
            };
            copiedPersonColumns = new List<int>();
            for (int c = 0; c < persons.DataNames.Count; c++)
            {
                if (!names.Contains(persons.DataNames[c], StringComparer.OrdinalIgnoreCase))
                {
                    copiedPersonColumns.Add(c);
                    columns.Add(persons.ColumnSpecs[c]);
                }
            }
            return columns;
        }
    }
}
