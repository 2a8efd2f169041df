using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;

namespace DordeNex
{
    public static class ExcelHelper
    {
        /// <summary>
        /// Writes the table to an .xls file: a header row of the column names, then a row for each
        /// row. An empty sheetName takes the default name.
        /// </summary>
        public static void DataTableToExcel(DataTable data, string sheetName, string filePath)
        {
            var workbook = new HSSFWorkbook();
            var sheet = string.IsNullOrEmpty(sheetName) ? workbook.CreateSheet() : workbook.CreateSheet(sheetName);
            var header = sheet.CreateRow(0);
            for (var j = 0; j < data.Columns.Count; j++)
            {
                header.CreateCell(j).SetCellValue(data.Columns[j].ColumnName);
            }
            for (var i = 0; i < data.Rows.Count; i++)
            {
                var row = sheet.CreateRow(i + 1);
                for (var j = 0; j < data.Columns.Count; j++)
                {
                    row.CreateCell(j).SetCellValue(data.Rows[i][j].ToString());
                }
            }
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream);
            }
        }
    }
}
