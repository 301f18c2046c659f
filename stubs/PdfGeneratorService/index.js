// Stand-in for the PDF renderer PdfGeneratorService, which is not rebuilt here. Called as
//   node index.js <name>.html [watermark:<text>] [landscape:true]
// with the HTML in the temp/ folder beside this script; writes temp/<name>.html.pdf. The
// watermark and the landscape page are applied to the HTML, then Debian's headless Chromium
// prints it.
const fs = require('fs');
const os = require('os');
const path = require('path');
const { execFileSync } = require('child_process');

const [name, ...options] = process.argv.slice(2);
const input = path.join(__dirname, 'temp', name);
const option = (key) => options.filter((o) => o.startsWith(key + ':')).map((o) => o.slice(key.length + 1))[0];
const escape = (text) => text.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');

let additions = '';
if (option('landscape') === 'true') {
  additions += '<style>@page { size: A4 landscape; }</style>';
}
const watermark = option('watermark');
if (watermark) {
  additions += '<div style="position: fixed; top: 40%; left: 0; width: 100%; text-align: center; font-size: 96px; color: rgba(0, 0, 0, 0.15); z-index: 1000;">' + escape(watermark) + '</div>';
}

const printed = path.join(os.tmpdir(), 'pdf-' + process.pid + '-' + path.basename(name));
fs.writeFileSync(printed, additions + fs.readFileSync(input, 'utf8'));
const profile = fs.mkdtempSync(path.join(os.tmpdir(), 'chromium-'));
try {
  execFileSync(process.env.CHROMIUM || 'chromium', [
    '--headless', '--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking',
    '--disable-component-update', '--disable-sync', '--no-pdf-header-footer', '--user-data-dir=' + profile,
    '--print-to-pdf=' + input + '.pdf', 'file://' + printed,
  ], { stdio: 'ignore' });
} finally {
  fs.rmSync(profile, { recursive: true, force: true });
  fs.rmSync(printed, { force: true });
}
