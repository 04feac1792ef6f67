using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SYMETRO.Updater.Worker {
    internal class Program {
        private static string _updateFilesTempPath;
        private static string _executableFileTempPath;
        private static string _executableFileName;

        /// <summary>
        ///     Принимает три параметра: путь к архиву с файлами обновления, путь к временному exe файлу и имя exe файла.
        ///     Заменяет exe файл обновлённым, распаковывает архив в папку где расположен Updater.Worker
        ///     и запускает обновлённый файл.
        /// </summary>
        private static void Main(string[] args) {
            if (args.Length == 0) {
                return;
            }
            // Any argument count other than exactly three exits without changing anything.
            if (args.Length != 3) {
                return;
            }
            _updateFilesTempPath = args[0];
            _executableFileTempPath = args[1];
            _executableFileName = args[2];

            string directorypath = Application.StartupPath;

            string executableFilePath = directorypath + "\\" + _executableFileName;

            // Пути не могут содержать кавычки
            if (executableFilePath.IndexOf('"') >= 0 || _executableFileTempPath.IndexOf('"') >= 0) {
                return;
            }

            // Имя exe файла должно указывать на файл в папке, где расположен Updater.Worker
            string baseDirectory = Path.GetFullPath(directorypath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator stops a sibling folder from matching. For example,
            // "C:\App2\x.exe" does not start with "C:\App\".
            if (!Path.GetFullPath(executableFilePath).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            // Удаляем exe файл и меняем его на обновлённый
            Thread.Sleep(2000);
            try {
                if (File.Exists(executableFilePath)) {
                    File.SetAttributes(executableFilePath, FileAttributes.Normal);
                    File.Delete(executableFilePath);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            Thread.Sleep(3000);
            try {
                // File.Move throws when the target still exists. So if the delete above failed
                // silently, the update stops here: the archive is not unpacked and nothing is
                // launched.
                File.Move(_executableFileTempPath, executableFilePath);
            } catch (IOException) {
                return;
            } catch (UnauthorizedAccessException) {
                return;
            }

            // Распаковываем архив в папку где располагается Updater.Worker
            UnzipPack(_updateFilesTempPath, directorypath);

            // Запускаем обновленый файл
            Thread.Sleep(1000);
            var processStart = new ProcessStartInfo {
                Verb = "runas", // для запуска от имени администратора 
                UseShellExecute = true,
                FileName = executableFilePath
            };
            // Verb is only honoured when UseShellExecute is true.
            Process.Start(processStart);
        }

        /// <summary>
        ///     Распаковываем архив
        /// </summary>
        /// <param name="unpackFile"></param>
        /// <param name="targetDirectory"></param>
        private static void UnzipPack(string unpackFile, string targetDirectory) {
            var unZip = new Zip();
            // Passing true replaces files already in the target folder without prompting.
            unZip.Unzip(unpackFile, targetDirectory, true);
        }
    }
}
