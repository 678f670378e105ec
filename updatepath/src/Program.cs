/*
 * Writes the process's current working directory as plain text into a fixed file under D:\TEMP,
 * creating that folder first if it does not exist.
 */
using Microsoft.Win32;
using System.IO;

namespace updatepath
{
    class Program
    {
        static void Main(string[] args)
        {
            string directoryPATH = @"D:\TEMP";
            if (!Directory.Exists(directoryPATH))
            {
                Directory.CreateDirectory(directoryPATH);
            }
            
            string CurrentWorkingDirectory = Directory.GetCurrentDirectory();

            // This constructor overwrites any earlier file, and Write adds no trailing newline.
            using (StreamWriter outputFile = new StreamWriter(@"D:\TEMP\UPDATEBBpath.txt"))
            {
                outputFile.Write(CurrentWorkingDirectory);
            }
        }
    }
}
