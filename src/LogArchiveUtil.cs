/*
 * Rotates a log file once it reaches a size limit. The caller asks IsRotationRequired, then
 * PerformLogRotation moves the file into the archive folder under a timestamped name. It then
 * starts a background task that gzips the moved copy and deletes it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.IO.Compression;

public class LogArchiveUtil
    {
        private string archivePath;
        private int rotationMaxSize;
        // Default constructor
        public LogArchiveUtil() {

        }

        /// <summary>
        /// Clamps the limit into 10 to 250 MB: 5 becomes 10, 300 becomes 250 and 100 stays 100. The
        /// archive folder is created later, on demand.
        /// </summary>
        public LogArchiveUtil(string archivePath, int rotationMaxSize) {
            this.archivePath = archivePath;
            if(rotationMaxSize<10) {//Minimum 10MB
                this.rotationMaxSize = 10;
            }
            else if(rotationMaxSize>250) { //Maximum 250 MB
                this.rotationMaxSize = 250;
            }
            else {
                this.rotationMaxSize = rotationMaxSize;
            }
        }

        public bool IsRotationRequired(string filePath) {
            if (!File.Exists(filePath)) {
                return false;
            }
            FileInfo fileInfo = new FileInfo(filePath);
            // Floating division, so a 262,144,000-byte file gives exactly 250.0 and meets a 250 MB
            // limit through the >= test.
            double fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);
            return fileSizeMB >= rotationMaxSize;
        }

        private string GenerateRotatedFileName(string filePath) {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            // Local time to the second, so app.log rotated at 14:05:09 becomes
            // app_yyyy-MM-dd_14-05-09.log in the archive folder.
            string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

            string rotatedFileName = $"{fileNameWithoutExtension}_{currentDateTime}{extension}";
            return Path.Combine(archivePath, rotatedFileName);
        }

        private async Task CompressFile(string inputFile) {
            if (!File.Exists(inputFile)) {
                return;
            }
            // FileMode.Create overwrites an existing .gz of the same name.
            string outputFile = inputFile + ".gz";
            using (FileStream inputFileStream = new FileStream(inputFile, FileMode.Open, FileAccess.Read)) {
                using (FileStream outputFileStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write)) {
                    using (GZipStream compressionStream = new GZipStream(outputFileStream, CompressionLevel.Optimal)) {
                        // The nested usings close the gzip stream before the output file, which
                        // writes the gzip trailer. The original is deleted only after both are
                        // closed.
                        await inputFileStream.CopyToAsync(compressionStream);
                    }
                }
            }

            // After compression, delete the original log file
            File.Delete(inputFile);
        }

        public void PerformLogRotation(string filePath) {
            if (!Directory.Exists(archivePath)) {
                Directory.CreateDirectory(archivePath);
            }

            string rotatedLogFilePath = GenerateRotatedFileName(filePath);
            File.Move(filePath, rotatedLogFilePath);

            // The task is not awaited, so this returns right after the move and the caller never
            // sees compression errors.
            Task.Run(() => CompressFile(rotatedLogFilePath));
        }
    }
