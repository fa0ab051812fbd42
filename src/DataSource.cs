/*
 * Holds the name of a storage file, fixed at construction.
 */
namespace QuareFen.LocalStorage
{
    public class DataSource
    {
        public DataSource(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
