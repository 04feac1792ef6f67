using Ionic.Zip;

namespace SYMETRO.Updater.Worker {
    internal class Zip {
        /// <summary>
        ///     параметры:
        ///     Архив для распаковки - zipFile
        ///     Папка, куда нужно распаковать архив - targetDirectory
        ///     Перезаписывать ли существующие файлы - overwrite
        /// </summary>
        public void Unzip(string zipFile, string targetDirectory, bool overwrite) {
            // The using block releases the archive file once every entry is extracted.
            using (var zip = ZipFile.Read(zipFile)) {
                foreach (ZipEntry entry in zip)
                    if (overwrite) {
                        entry.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);
                    } else {
                        // Existing files fall under the library's default extract action.
                        entry.Extract(targetDirectory);
                    }
            }
        }
    }
}
