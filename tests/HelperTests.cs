/*
 * XmlHelper is checked against the Config.xml in the test's base directory. ExcelHelper is checked
 * by writing a temporary .xls and reading it back with NPOI.
 */
using System;
using System.Data;
using System.IO;
using DordeNex;
using NPOI.HSSF.UserModel;
using Xunit;

namespace DordeNex.Tests
{
    public class HelperTests
    {
        private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "Config.xml");

        [Fact]
        public void XmlHelper_reads_the_shipped_Config()
        {
            Assert.False(string.IsNullOrEmpty(XmlHelper.GetValue(ConfigPath, "Setting/CompanyName")));
            // Convert.ToBoolean gives false for a null string, so a missing EnableLogo node fails
            // this assertion instead of throwing.
            Assert.True(Convert.ToBoolean(XmlHelper.GetValue(ConfigPath, "Setting/EnableLogo")));
            Assert.Null(XmlHelper.GetValue(ConfigPath, "Setting/NoSuchNode"));
        }

        [Fact]
        public void ExcelHelper_writes_a_header_row_and_each_row()
        {
            var table = new DataTable();
            table.Columns.Add("Number");
            table.Columns.Add("DataName");
            table.Rows.Add(1, "PON-A");
            table.Rows.Add(2, "PON-B");
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xls");
            try
            {
                // The empty sheet name makes the helper create a default-named sheet, which
                // GetSheetAt(0) still finds.
                ExcelHelper.DataTableToExcel(table, "", path);

                using (var stream = File.OpenRead(path))
                {
                    var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                    // LastRowNum is zero-based, so 2 means the header row plus the two data rows.
                    Assert.Equal(2, sheet.LastRowNum);
                    Assert.Equal("Number", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.Equal("DataName", sheet.GetRow(0).GetCell(1).StringCellValue);
                    // The number 1 comes back as the text "1", since every cell is written through
                    // ToString.
                    Assert.Equal("1", sheet.GetRow(1).GetCell(0).StringCellValue);
                    Assert.Equal("PON-B", sheet.GetRow(2).GetCell(1).StringCellValue);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
