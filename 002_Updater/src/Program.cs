/*
 * Replaces an application's files with the contents of a downloaded zip archive, then starts the
 * application again. Main takes a download URL and the application's executable path as arguments
 * and saves the archive next to the executable. It moves the existing files into a BACKUP
 * subfolder, extracts the archive and starts the executable with the argument "updated". A
 * download error starts the program with a failure message. Any other error first moves the
 * backed-up files back.
 */
using System;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            System.Console.WriteLine("Wichtige Updates werden installiert, bitte haben sie einen Moment Geduld!");

            string downloadPath = "";
            string starterPath = "";
            // Only the first two arguments are read; a missing one leaves its path empty.
            for (int i = 0; i < args.Length; i++)
            {
                if (i == 0)
                {
                    downloadPath = args[i];
                    System.Console.WriteLine("downloadPath: " + args[i]);
                }
                else if (i == 1)
                {
                    starterPath = args[1];
                    System.Console.WriteLine("starterPath: " + args[i]);
                }
            }

            string fileName = Path.GetFileName(starterPath);
            // For example, C:\App\Starter.exe gives C:\App\Starter.zip as the download target.
            string updatePath = Path.ChangeExtension(starterPath, ".zip");
            string starterDir = Path.GetDirectoryName(starterPath);

            try
            {
                using(WebClient webClient = new WebClient())
                {                
                    webClient.DownloadFile(new Uri(downloadPath), updatePath);
                }

                // An earlier backup is removed so the file moves below don't meet existing files.
                if(Directory.Exists(starterDir + "\\BACKUP"))
                {
                    Directory.Delete(starterDir + "\\BACKUP", true);
                }

                if(File.Exists(starterPath))
                {
                    DirectoryInfo starterDirInfo = new DirectoryInfo(starterDir);
                    Directory.CreateDirectory(starterDir + "\\BACKUP");
                    foreach (FileInfo file in starterDirInfo.GetFiles())
                    {
                        string nextFile = Path.Combine(starterDir + "\\BACKUP", file.Name);
                        // The running updater, any name containing ".zip" (the downloaded archive
                        // too) and Uninstall.exe stay in place. Moving the other files out lets
                        // ExtractToDirectory, which throws on existing files, write the new ones.
                        if(file.Name != AppDomain.CurrentDomain.FriendlyName && !(file.Name.Contains(".zip")) && !(file.Name.Equals("Uninstall.exe")))
                        {
                            file.MoveTo(nextFile);
                        }
                    }
                }

                ZipFile.ExtractToDirectory(updatePath, starterDir);
                System.Console.WriteLine("Update abgeschlossen!");
                // The program is started by bare file name, which resolves against the current
                // working directory rather than starterDir.
                Process.Start(fileName, "updated");

                if(Directory.Exists(starterDir + "\\BACKUP"))
                {
                    Directory.Delete(starterDir + "\\BACKUP", true);
                }

                if(File.Exists(updatePath))
                {
                    File.Delete(updatePath);
                }
                
            }
            catch(WebException e)
            {
                System.Console.WriteLine("Download gescheitert. Fehlermeldung: " + e.Message);
                    Process.Start(fileName, "\"Download des Updates gescheitert. " + e.Message + "\"");
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Update gescheitert. Fehlermeldung: " + e.Message);

                // Each backed-up file except the updater replaces any same-named file, so files
                // already extracted under those names are discarded.
                if(Directory.Exists(starterDir + "\\BACKUP"))
                {
                DirectoryInfo backup = new DirectoryInfo(starterDir + "\\BACKUP");
                foreach (FileInfo file in backup.GetFiles())
                {
                    string nextFile = Path.Combine(starterDir, file.Name);
                    if(file.Name != AppDomain.CurrentDomain.FriendlyName)
                    {
                        if(File.Exists(nextFile))
                        {
                            File.Delete(nextFile);
                        }
                        file.MoveTo(nextFile);
                    }
                }
                Directory.Delete(starterDir + "\\BACKUP", true);
                }

                // This check also uses the bare file name, relative to the working directory.
                if(File.Exists(fileName))
                {
                    Process.Start(fileName, "\"Update gescheitert. " + e.Message + "\"");
                }
            }
        }
    }
}
