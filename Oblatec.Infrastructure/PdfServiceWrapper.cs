/*
 * Renders HTML to PDF by writing it to a uniquely named file in ../PdfGeneratorService/temp,
 * running that service's index.js under Node with the file name and optional flags, and reading
 * back the "<name>.html.pdf" file the script leaves next to it.
 */
using Oblatec.Core.Utils;
using System;
using System.Diagnostics;
using System.IO;

namespace Oblatec.Infrastructure
{
    public class PdfServiceWrapper
    {
        private readonly string _nodeExe;
        /// <summary>
        /// Uses the bundled ../node/node.exe when it exists, else "node" from the PATH; both
        /// relative paths resolve against the current working directory.
        /// </summary>
        public PdfServiceWrapper()
        {
            _nodeExe = "../node/node.exe";
            if (!File.Exists(_nodeExe))
            {
                _nodeExe = "node";
            }
        }

        public byte[] GenerateFromHtml(string html, string watermark = "", bool landscape = false)
        {
            var inputFilePath = Guid.NewGuid().ToString("N") + ".html";
            var tempFilePath = "../PdfGeneratorService/temp/"+ inputFilePath;
            File.AppendAllText(tempFilePath, html);

            var info = new ProcessStartInfo
            {
                FileName = _nodeExe
            };

            info.ArgumentList.Add("../PdfGeneratorService/index.js");
            // The script receives the bare file name and not the temp path.
            info.ArgumentList.Add(inputFilePath);

            if (!String.IsNullOrEmpty(watermark))
            {
                info.ArgumentList.Add("watermark:" + watermark);
            }

            if (landscape)
            {
                info.ArgumentList.Add("landscape:true");
            }

            using (Process p = Process.Start(info))
            {
                // The exit code is not read; if the script writes no PDF, ReadAllBytes below
                // throws FileNotFoundException.
                p.WaitForExit();
            }

            var pdfContent = File.ReadAllBytes(tempFilePath + ".pdf");

            // In the development environment both the HTML and the PDF stay on disk.
            if (!EnvUtils.IsDevelopmentEnvironment)
            {
                File.Delete(tempFilePath);
                File.Delete(tempFilePath + ".pdf");
            }

            return pdfContent;
        }
    }
}
