using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ModelFramework
{
    /// <summary>
    /// A component that can check its own configuration.
    /// </summary>
    public interface IValidate
    {
        /// <summary>
        /// The configuration problems found, or null when there are none.
        /// </summary>
        IList<string> Validate();
    }

    /// <summary>
    /// An error of the framework or of a component, with the kind of error it is.
    /// </summary>
    public class ModelFrameworkException : Exception
    {
        public enum Subtype
        {
            CALL_ERROR, CONFIGURATION_ERROR, ConfigurationError, ConfigurationFileIntegrity, Data, DataError,
            DataFormatIncompatible, DataMisalignment, DataTypeException, EntityHasLessThanMinimumRequiredElements,
            FormatException, InconsistentDataRequestsError, IncorrectValueTypeFromConfigurationFile,
            IndexOutOfRangeException, InvalidChoice, InvalidComponent, InvalidData, InvalidRecord,
            InvalidSerializedData, InvalidTreatmentReferenceInUIntIndicator, JsonConfigurationLacksAppropriateParameters,
            MissingParameters, NoValidData, Required, TemplateFileUnmatchedFields, UnexpectedValue,
            UnhandledException, UnrecognizedParameter, Unspecified
        }

        public ModelFrameworkException(Subtype subtype, string message) : base(subtype + ": " + message)
        {
        }
    }

    /// <summary>
    /// Orders rows by a list of (column, ascending) keys, the first key first.
    /// Numbers compare as numbers, anything else as text.
    /// </summary>
    public class ComparerForIListSort : IComparer<IList>
    {
        private readonly List<KeyValuePair<int, bool>> columnsAndAscending;

        public ComparerForIListSort(List<KeyValuePair<int, bool>> columnsAndAscending)
        {
            this.columnsAndAscending = columnsAndAscending;
        }

        public int Compare(IList x, IList y)
        {
            foreach (var key in columnsAndAscending)
            {
                object a = x[key.Key], b = y[key.Key];
                int result = (IsNumber(a) && IsNumber(b))
                    ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
                    : string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.Ordinal);
                if (result != 0)
                {
                    return key.Value ? result : -result;
                }
            }
            return 0;
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is double || value is float || value is short || value is decimal;
        }
    }

    /// <summary>
    /// Reads configuration files written as JSON.
    /// </summary>
    public class JsonSerializer : Data.ISerializer
    {
        public T DeserializeFile<T>(string fileName)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName));
        }
    }
}

namespace ModelFramework.Extensions
{
    /// <summary>
    /// Typed reads of the cells of a row.
    /// </summary>
    public static class IListExtensions
    {
        public static int GetInt(this IList row, int column)
        {
            return Convert.ToInt32(row[column]);
        }

        public static double GetDouble(this IList row, int column)
        {
            return Convert.ToDouble(row[column]);
        }

        public static bool GetBool(this IList row, int column)
        {
            return Convert.ToDouble(row[column]) != 0;
        }

        /// <summary>
        /// True when the cell holds nothing: null, blank text or zero (no person id, for example).
        /// </summary>
        public static bool IsEmpty(this IList row, int column)
        {
            object value = row[column];
            if (value == null || value is DBNull)
            {
                return true;
            }
            if (value is string text)
            {
                return text.Trim().Length == 0;
            }
            return Convert.ToDouble(value) == 0;
        }

        /// <summary>
        /// The random index of a person's tour, from the person and tour ids in the row.
        /// </summary>
        public static int GetRandomIndex(this IList row, int personIdColumn, int tourIdColumn)
        {
            return ReproducibleRandom.GetRandomIndex(row.GetInt(personIdColumn), row.GetInt(tourIdColumn));
        }
    }

    /// <summary>
    /// The column lookups of a data reference, in static form.
    /// </summary>
    public static class DataReferenceExtensions
    {
        public static int GetDataOffset(IDataReference dataReference, string columnName)
        {
            return dataReference.GetDataOffset(columnName);
        }

        public static int GetRowLength(IDataReference dataReference)
        {
            return dataReference.GetRowLength();
        }
    }
}
