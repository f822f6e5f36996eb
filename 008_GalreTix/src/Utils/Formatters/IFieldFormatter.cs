namespace GalreTix.Utils.Formatters
{
    /// <summary>
    /// Named columns of a tabular REST answer.
    /// </summary>
    interface IFieldFormatter
    {
        /// <summary>
        /// One row per record, one column per field name in the given order (null where the
        /// answer has no such field); at most maxRows rows, all of them for 0.
        /// </summary>
        string[,] GetFields(int maxRows, string[] fieldNames);
    }
}
