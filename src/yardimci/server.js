// Masa Paneli yardımcısı: aynı ağdaki telefonlar bu küçük sunucuyla eşleşir.
//   node server.js             sunucuyu başlatır (oturum açılınca)
//   node server.js --eslestir  ayrıca eşleştirme sayfasını tarayıcıda açar
'use strict';
const http = require('http');
const os = require('os');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { spawn } = require('child_process');

const PORT = 47291;
const KAYIT = path.join(__dirname, 'eslesmeler.json');
// Her başlangıçta yeni, 6 haneli eşleştirme kodu.
const KOD = String(crypto.randomInt(100000, 1000000));

let eslesmeler = [];
try { eslesmeler = JSON.parse(fs.readFileSync(KAYIT, 'utf8')); } catch { }

// Telefonun açacağı adres: bu bilgisayarın ilk dış IPv4 adresi.
function adres() {
  for (const liste of Object.values(os.networkInterfaces()))
    for (const a of liste) if (a.family === 'IPv4' && !a.internal) return a.address;
  return '127.0.0.1';
}

function yanitla(res, durum, metin) {
  res.writeHead(durum, { 'Content-Type': 'text/plain; charset=utf-8' });
  res.end(metin + '\n');
}

const sunucu = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (req.method === 'GET' && url.pathname === '/') {
    // Eşleştirme sayfası (kodu gösterir) yalnız bu bilgisayara açılır.
    if (!['127.0.0.1', '::1', '::ffff:127.0.0.1'].includes(req.socket.remoteAddress))
      return yanitla(res, 403, 'Bu sayfa yalnız bu bilgisayardan açılır.');
    return yanitla(res, 200, 'Masa Paneli eşleştirme\n\nTelefonunda şu adresi aç:\n' +
      `http://${adres()}:${PORT}/eslestir?kod=${KOD}\n\nEşleşmiş telefonlar:\n` +
      (eslesmeler.map(e => `- ${e.cihaz} (${e.zaman})`).join('\n') || '(henüz yok)'));
  }
  if (req.method === 'GET' && url.pathname === '/eslestir') {
    if (url.searchParams.get('kod') !== KOD) return yanitla(res, 403, 'Eşleştirme kodu yanlış.');
    eslesmeler.push({ cihaz: req.headers['user-agent'] || 'bilinmeyen', zaman: new Date().toISOString() });
    fs.writeFileSync(KAYIT, JSON.stringify(eslesmeler, null, 2));
    return yanitla(res, 200, 'Telefon eşleşti. Masa Paneli bu bilgisayara bağlanabilir.');
  }
  yanitla(res, 404, 'Bulunamadı.');
});

sunucu.listen(PORT, () => {
  if (process.argv.includes('--eslestir'))
    spawn('cmd.exe', ['/c', 'start', '""', `http://localhost:${PORT}/`],
      { windowsVerbatimArguments: true, stdio: 'ignore', detached: true }).on('error', () => { }).unref();
});
