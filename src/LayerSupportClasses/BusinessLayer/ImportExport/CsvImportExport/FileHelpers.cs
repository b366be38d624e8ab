/*
 * Counts lines the way StreamReader.ReadLine sees them. A final line break adds no line, so
 * "a\nb\n" counts 2, and a quoted CSV value spread over lines counts once for each physical line.
 */
using System.IO;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.CsvImportExport
{
    public static class FileHelpers
    {
        public static int CountLines(Stream fileStream)
        {
            // leaveOpen keeps the caller's stream usable. The stream is rewound to its start
            // afterwards, so it must be seekable.
            using (var sr = new StreamReader(fileStream, leaveOpen: true))
            {
                int lineCount = 0;
                while (sr.ReadLine() != null)
                {
                    lineCount++;
                }
                fileStream.Seek(0, SeekOrigin.Begin);
                return lineCount;
            }
        }

        public static int CountLines(string filePath)
        {
            using (var sr = new StreamReader(filePath))
            {
                int lineCount = 0;
                while (sr.ReadLine() != null)
                {
                    lineCount++;
                }
                return lineCount;
            }
        }
    }
}
