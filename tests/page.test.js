// The page TeploBalans.html under jsdom, with a window.chrome.webview that dispatches the
// program's messages; downloads are recorded instead of saved.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const html = fs.readFileSync(path.join(__dirname, '../TeploBalans/src/TeploBalans.html'), 'utf8');

function page() {
  const downloads = [];
  const dom = new JSDOM(html, { runScripts: 'dangerously', beforeParse(w) {
    w.chrome = { webview: new w.EventTarget() };
    w.URL.createObjectURL = blob => { downloads.push({ blob }); return 'blob:' + downloads.length; };
    w.HTMLAnchorElement.prototype.click = function () { downloads[downloads.length - 1].name = this.download; };
  } });
  const w = dom.window, d = w.document;
  const p = {
    d, downloads,
    input: (i, name) => d.querySelectorAll('#rows tr')[i].querySelector('[name=' + name + ']'),
    type(el, v) { el.value = v; el.dispatchEvent(new w.Event('input', { bubbles: true })); },
    fill(i, r) { for (const k in r) p.type(p.input(i, k), r[k]); },
    post: data => w.chrome.webview.dispatchEvent(new w.MessageEvent('message', { data })),
    text: i => new Promise(res => {
      const fr = new w.FileReader();
      fr.onload = () => res(fr.result);
      fr.readAsText(downloads[i].blob);
    }),
  };
  return p;
}

function twoRows() {
  const p = page();
  p.type(p.d.getElementById('name'), 'Камера 1');
  p.type(p.d.getElementById('tIn'), '-18');
  p.fill(0, { name: 'Стіна', area: '10', k: '0,3', tOut: '30' });
  p.d.getElementById('add').click();
  p.fill(1, { name: 'Стеля "А"', area: '20', k: '0.25', tOut: '12' });
  return p;
}

test('computes each row and the total, leaving out a row with an empty field', () => {
  const p = twoRows();
  const rows = p.d.querySelectorAll('#rows tr');
  assert.strictEqual(rows[0].cells[4].textContent, '144,0');
  assert.strictEqual(rows[1].cells[4].textContent, '150,0');
  assert.strictEqual(p.d.getElementById('sumW').textContent, '294,0');
  assert.strictEqual(p.d.getElementById('sumKW').textContent, '0,294');
  p.type(p.input(1, 'area'), '');
  assert.strictEqual(rows[1].className, 'bad');
  assert.strictEqual(rows[1].cells[4].textContent, '');
  assert.strictEqual(p.d.getElementById('sumW').textContent, '144,0');
  rows[0].querySelector('button').click();
  assert.strictEqual(p.d.getElementById('sumW').textContent, '0,0');
});

test('saves the calculation as JSON', async () => {
  const p = twoRows();
  p.d.getElementById('save').click();
  assert.strictEqual(p.downloads[0].name, 'calc.tbal.json');
  assert.deepStrictEqual(JSON.parse(await p.text(0)), { name: 'Камера 1', tIn: -18, rows: [
    { name: 'Стіна', area: 10, k: 0.3, tOut: 30 }, { name: 'Стеля "А"', area: 20, k: 0.25, tOut: 12 }] });
});

test('exports the table as CSV', async () => {
  const p = twoRows();
  p.type(p.input(1, 'k'), 'x');
  p.d.getElementById('csv').click();
  assert.strictEqual(p.downloads[0].name, 'table.csv');
  assert.strictEqual(await p.text(0), 'Елемент огородження;F, м²;k, Вт/(м²·К);tз, °C;Q, Вт\r\n' +
    '"Стіна";10;0,3;30;144,0\r\n"Стеля ""А""";20;"x";12;\r\nРазом;;;;144,0\r\n');
});

test('an "open" message fills the page; a text that is no calculation changes nothing', () => {
  const p = page();
  p.post({ type: 'open', name: 'a.tbal.json', text: JSON.stringify({ name: 'К2', tIn: 2,
    rows: [{ name: 'Підлога', area: 5, k: 0.5, tOut: 10 }, { name: 'Двері', area: 2, k: 1, tOut: 22 }] }) });
  assert.strictEqual(p.d.getElementById('name').value, 'К2');
  assert.strictEqual(p.d.querySelectorAll('#rows tr').length, 2);
  assert.strictEqual(p.d.getElementById('sumW').textContent, '60,0');
  p.post({ type: 'open', name: 'b.txt', text: 'не JSON' });
  p.post({ type: 'open', name: 'c.json', text: '{"rows":5}' });
  assert.strictEqual(p.d.getElementById('status').textContent, 'Не вдалося прочитати файл c.json');
  assert.strictEqual(p.d.getElementById('sumW').textContent, '60,0');
  p.post({ type: 'saved', path: '/tmp/a.tbal.json' });
  assert.strictEqual(p.d.getElementById('status').textContent, 'Збережено: /tmp/a.tbal.json');
});
