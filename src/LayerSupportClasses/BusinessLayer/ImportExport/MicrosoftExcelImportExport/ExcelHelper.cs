/*
 * Converts an .xls file to .xlsx by running excelcnv.exe, found in the folder named by the
 * ExcelCnvPath app setting or else in a fixed default folder. Each run waits up to
 * ImportExcelTimeOut milliseconds, 10000 by default. A run that times out is killed and started
 * once more. A second timeout, or a non-zero exit code from either run, throws.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.ImportExport.MicrosoftExcelImportExport
{
    public static class ExcelHelper
    {
        public static string ConvertExcelToOpenXML(string filePath)
        {
            if (Path.GetExtension(filePath) != ".xls")
                throw new ApplicationException("Cannot convert file. not an .xls format");
            // Drops the four characters of ".xls", so report.xls becomes "report - CONVERTED.xlsx"
            // in the same folder. An older file of that name is deleted first.
            string convertedFilePath = filePath.Substring(0, filePath.Length - 4) + " - CONVERTED.xlsx";
            if (File.Exists(convertedFilePath))
            {
                File.Delete(convertedFilePath);
            }
            string excelPath = (ConfigurationManager.AppSettings["ExcelCnvPath"] == null) ? "C:\\Program Files (x86)\\Microsoft Office\\Office12" : ConfigurationManager.AppSettings["ExcelCnvPath"];

            // int.Parse throws when the setting is present but is not a whole number.
            int importExcelTimeOut = (ConfigurationManager.AppSettings["ImportExcelTimeOut"] != null) ? int.Parse(ConfigurationManager.AppSettings["ImportExcelTimeOut"]) : 10000;

            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
            myProcessStartInfo.FileName = Path.Combine(excelPath, "excelcnv.exe");
            myProcessStartInfo.ArgumentList.Add("-oice");
            myProcessStartInfo.ArgumentList.Add(filePath);
            myProcessStartInfo.ArgumentList.Add(convertedFilePath);
            myProcessStartInfo.UseShellExecute = false;
            myProcessStartInfo.CreateNoWindow = true;
            myProcessStartInfo.WindowStyle = ProcessWindowStyle.Normal;

            using Process myProcess = new Process();
            myProcess.StartInfo = myProcessStartInfo;
            myProcess.Start();
            myProcess.WaitForExit(importExcelTimeOut);

            // A non-zero exit code is checked only once the process has exited within the wait.
            if (myProcess.HasExited && myProcess.ExitCode != 0)
                throw new ApplicationException("Error while converting xls file to xlsx");

            if (!myProcess.HasExited)
            {
                myProcess.Kill();
                // The same Process object is started again with the same arguments after the kill.
                myProcess.Start();
                myProcess.WaitForExit(importExcelTimeOut);
                if (myProcess.HasExited && myProcess.ExitCode != 0)
                    throw new ApplicationException("Error while converting xls file to xlsx");
                if (!myProcess.HasExited)
                {
                    myProcess.Kill();
                    throw new ApplicationException("The converting process didn't respond in " + importExcelTimeOut + " ms. You can increase the Timeout by setting the value ImportExcelTimeOut");
                }
            }
            return convertedFilePath;
        }
    }
}
