using System.Data;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The System part of a capture / reference XML (/ImagePal/SystemInfo/System)
    /// </summary>
    public class InfoSystem : InfoBase
    {
        /// <summary>
        /// Columns a System element must have to describe a system
        /// </summary>
        public static readonly string[] RequiredColumns = { "ProductName", "SystemID", "SystemFamily", "OSArchitecture", "OSDescription", "OSVersion", "ServicePack" };

        /// <summary>
        /// Gets a sorted view of the System table, or null if the data set does not describe a system
        /// </summary>
        public static DataView GetDataView(DataSet ds, string sort)
        {
            if (ds == null || ds.Tables.Count == 0)
            {
                return null;
            }

            DataTable table = ds.Tables.Contains("System") ? ds.Tables["System"] : ds.Tables[0];
            if (table.Rows.Count == 0)
            {
                return null;
            }

            foreach (string col in RequiredColumns)
            {
                if (!table.Columns.Contains(col))
                {
                    return null;
                }
            }

            // optional columns named by the sort (BiosVersion of a synthetic target...) are added empty
            if (!string.IsNullOrEmpty(sort))
            {
                foreach (string part in sort.Split(','))
                {
                    string col = part.Trim().Split(' ')[0];
                    if (col.Length > 0 && !table.Columns.Contains(col))
                    {
                        table.Columns.Add(col, typeof(string)).DefaultValue = string.Empty;
                    }
                }
            }

            return new DataView(table, string.Empty, sort, DataViewRowState.CurrentRows);
        }
    }
}
