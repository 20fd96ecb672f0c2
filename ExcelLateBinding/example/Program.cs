// Example: prints the active sheet of a workbook line by line, then writes that sheet to a second
// workbook through a DataTable. ExcelDynamic's example compiles this file with DYNAMIC defined.
using System;
using System.Data;
#if DYNAMIC
using ExcelDynamic;
#else
using ExcelLateBinding;
#endif

namespace Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: {0} source.xls copy.xlsx", AppDomain.CurrentDomain.FriendlyName);
                return 1;
            }
            DataTable table;
            using (var reader = new ExcelReader(args[0]))
            {
                object[] line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(string.Join("\t", line));
                }
                table = reader.RangeToDataTable(1, 1);
            }
            using (var writer = new ExcelWriter(args[1]))
            {
                writer.WriteRange(table);
                writer.Save();
            }
            return 0;
        }
    }
}
