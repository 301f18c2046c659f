/*
 * Checks the HTML-to-PDF endpoint. A signed-in post must return a PDF whose page orientation, text
 * and watermark are read back with the pdfinfo and pdftotext command-line tools, which must be on
 * the PATH. A body without HTML must be refused, and so must an unsigned request. Read writes the
 * bytes to a temporary file and parses both tools' output.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace Oblatec.Tests
{
    public class PdfTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public PdfTests(OblatecFactory factory)
        {
            _factory = factory;
        }

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        [Fact]
        public async Task HtmlBecomesAPdfWithItsWatermarkAndOrientation()
        {
            var client = await _factory.CreateClient().SignedInAs("seed-user@oblatec.example");

            var landscape = await client.PostAsync("/api/pdf/html", Json("{\"html\": \"<h1>Report 42</h1>\", \"options\": {\"watermark\": \"DRAFT\", \"landscape\": true}}"));
            Assert.Equal("application/pdf", landscape.Content.Headers.ContentType.MediaType);
            var (width, height, text) = Read(await landscape.Content.ReadAsByteArrayAsync());
            // A landscape page is wider than it is tall.
            Assert.True(width > height);
            Assert.Contains("Report 42", text);
            Assert.Contains("DRAFT", text);

            // Without options the page comes out in portrait. The absence of "Report 42" shows
            // that nothing from the first document carries over.
            var portrait = await client.PostAsync("/api/pdf/html", Json("{\"html\": \"<h1>Report 43</h1>\"}"));
            (width, height, text) = Read(await portrait.Content.ReadAsByteArrayAsync());
            Assert.True(width < height);
            Assert.DoesNotContain("Report 42", text);
        }

        [Fact]
        public async Task ABodyWithoutHtmlIsRefusedAndNobodyUnsigned()
        {
            var client = await _factory.CreateClient().SignedInAs("seed-user@oblatec.example");
            var response = await client.PostAsync("/api/pdf/html", Json("{\"options\": {}}"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            var error = JArray.Parse(await response.Content.ReadAsStringAsync())[0];
            Assert.Equal("MissingHtml", error.Value<string>("code"));
            Assert.StartsWith("Request with JSON", error.Value<string>("hint"));

            // A fresh client has no bearer header, so the API answers 401 rather than redirecting
            // to sign-in.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().PostAsync("/api/pdf/html", Json("{\"html\": \"x\"}"))).StatusCode);
        }

        /// <summary>
        /// The first page's size in points and the document's text, read by pdftotext.
        /// </summary>
        private static (double width, double height, string text) Read(byte[] pdf)
        {
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, pdf);
            var info = new ProcessStartInfo("pdfinfo", file) { RedirectStandardOutput = true };
            // pdfinfo prints a line such as "Page size: 595.28 x 841.89 pts", from which group 1
            // gives the width 595.28 and group 2 the height 841.89.
            var size = Regex.Match(Process.Start(info).StandardOutput.ReadToEnd(), @"Page size:\s+([\d.]+) x ([\d.]+)");
            // The "-" argument makes pdftotext write the text to standard output instead of to a
            // file.
            info = new ProcessStartInfo("pdftotext", file + " -") { RedirectStandardOutput = true };
            var text = Process.Start(info).StandardOutput.ReadToEnd();
            // The invariant culture keeps the decimal point parsing the same whatever the
            // machine's locale.
            return (double.Parse(size.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(size.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), text);
        }
    }
}
