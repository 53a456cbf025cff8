// The operator screen: selling, races, paying, money, settings, printer, race display and admin.
// Every figure comes from the server (/api/state); this page only shows it and sends what staff do.
'use strict';
const { esc, money } = Tote;
const $ = s => document.querySelector(s);
let S = null;                 // the server's staff view
let clockOffset = 0;          // server clock minus this device's clock
let section = localStorage.getItem('toteSection') || 'sell';
let mediaStatus = null;
let lastSale = null;

// ---------- basics ----------

function toast(message, error) {
  const t = document.createElement('div');
  t.className = 'toast' + (error ? ' error' : '');
  t.textContent = message;
  $('#toasts').appendChild(t);
  setTimeout(() => t.remove(), error ? 9000 : 4000);
}

/** A server call whose error is shown; a call that needs a PIN opens the sign-in. */
async function call(path, body, method) {
  try { return await Tote.api(path, body, method); }
  catch (e) { if (e.login) signIn(e.message); else toast(e.message, true); throw e; }
}

/** Runs an action from a button; its error has already been shown. */
async function act(fn) { try { await fn(); } catch (e) { if (!e.status && e.status !== 0) console.error(e); } }

function overlay(html) {
  const o = document.createElement('div');
  o.className = 'overlay';
  o.innerHTML = `<div class="card">${html}</div>`;
  document.body.appendChild(o);
  return o;
}

function askTill() {
  const o = overlay(`<h2>Name this till</h2><p class="muted">The name goes on every sale and payment, and the cash-up adds up each till by it.</p>
    <form class="row"><input name="till" maxlength="40" required placeholder="e.g. Bar till" value="${esc(Tote.terminal())}"><button class="primary">Save</button></form>`);
  o.querySelector('form').onsubmit = e => {
    e.preventDefault();
    localStorage.setItem('toteTerminal', e.target.till.value.trim());
    o.remove();
    showTill();
    load();
  };
  o.querySelector('input').focus();
}

function showTill() { $('#tillName').textContent = 'Till: ' + (Tote.terminal() || '?'); }

let signingIn = false;
function signIn(message) {
  if (signingIn) return;
  signingIn = true;
  const o = overlay(`<h2>Sign in</h2><p class="muted">${esc(message)}</p>
    <form class="row"><input name="pin" type="password" inputmode="numeric" autocomplete="off" placeholder="Staff PIN"><button class="primary">Sign in</button></form><p class="bad" id="pinError"></p>`);
  o.querySelector('form').onsubmit = async e => {
    e.preventDefault();
    try {
      await Tote.api('/api/login', { pin: e.target.pin.value });
      o.remove(); signingIn = false; load();
    } catch (err) { o.querySelector('#pinError').textContent = err.message; e.target.pin.value = ''; }
  };
  o.querySelector('input').focus();
}

function show(name) {
  section = name;
  localStorage.setItem('toteSection', name);
  document.querySelectorAll('nav [data-section]').forEach(b => b.classList.toggle('active', b.dataset.section === name));
  document.querySelectorAll('main > section').forEach(s => s.classList.toggle('active', s.id === name));
  if (!S) return;
  if (name === 'settings') renderSettings();
  if (name === 'printer') renderPrinter();
  if (name === 'display') renderDisplay();
  if (name === 'admin') renderAdmin();
}

async function load() {
  try { S = await Tote.api('/api/state'); }
  catch (e) { if (e.login) signIn(e.message); else toast(e.message, true); return; }
  clockOffset = S.now - Date.now();
  renderLive();
  if (!document.querySelector(`#${section}`).innerHTML.trim()) show(section);
}

let reloadTimer = 0;
function reloadSoon() { clearTimeout(reloadTimer); reloadTimer = setTimeout(load, 150); }

/** The screens that follow every change; one being typed in is left alone until the typing is done,
 *  and a box typed in but not yet saved keeps what was typed. */
function renderLive() {
  const key = i => i.id || JSON.stringify(i.dataset);
  for (const [id, fn] of [['sell', renderSell], ['races', renderRaces], ['pay', renderPay], ['money', renderMoney]]) {
    if (document.activeElement && document.activeElement.closest('#' + id) && document.activeElement.tagName === 'INPUT') continue;
    const typed = new Map([...document.querySelectorAll(`#${id} input`)].filter(i => i.value !== i.defaultValue).map(i => [key(i), i.value]));
    fn();
    document.querySelectorAll(`#${id} input`).forEach(i => { if (typed.has(key(i))) i.value = typed.get(key(i)); });
  }
}

function reqId() { return Math.random().toString(36).slice(2, 10) + Date.now().toString(36); }

const raceOf = id => S.races.find(r => r.id === id);
const sel = l => l.bet === 'forecast' ? `Forecast ${l.sel[0]} → ${l.sel[1]}` : `${l.bet === 'place' ? 'Place' : 'Win'} #${l.horse} ${Tote.horse(raceOf(l.raceId), l.horse)}`;

// ---------- Sell ----------

const slip = { lines: [], pay: null, requestId: null };
const pick = { raceId: null, bet: 'win', units: 1, first: null };

function renderSell() {
  const ev = S.event;
  const races = S.races.filter(r => r.canSell);
  if (!races.some(r => r.id === pick.raceId)) { pick.raceId = races[0] ? races[0].id : null; pick.first = null; }
  const race = raceOf(pick.raceId);
  const bets = !race ? [] : race.mode === 'fixed' ? ['win'] : ['win'].concat(ev.betPlace ? ['place'] : [], ev.betForecast ? ['forecast'] : []);
  if (!bets.includes(pick.bet)) pick.bet = 'win';
  const taps = String(ev.tapUnits || '1').split(',').map(Number).filter(n => n > 0);
  slip.pay = slip.pay || ev.defaultPay || 'cash';
  const total = slip.lines.reduce((s, l) => s + l.units * raceOf(l.raceId).price, 0);
  const cancelable = lastSale && lastSale.tickets.every(t => (raceOf(t.raceId) || {}).canSell) && !lastSale.cancelled;
  $('#sell').innerHTML = `
  <div class="card">
    <div class="row">${races.map(r => `<button class="${r.id === pick.raceId ? 'on' : ''}" onclick="pickRace('${r.id}')">Race ${r.number}${r.mode === 'fixed' ? ' · fixed odds' : ''}</button>`).join('')
      || '<p class="muted">No race is selling. Open one on the Races screen.</p>'}</div>
    ${race ? `
    <h2>${esc(race.label)} <span class="pill ${race.status}">${Tote.statusText(race)}</span></h2>
    ${race.sponsor ? `<p class="muted">Sponsored by ${esc(race.sponsor)}</p>` : ''}
    <div class="row">${bets.map(b => `<button class="${b === pick.bet ? 'on' : ''}" onclick="pickBet('${b}')">${{ win: 'Win', place: 'Place', forecast: 'Forecast' }[b]}</button>`).join('')}
      <span class="muted">Units:</span>${taps.map(u => `<button class="${u === pick.units ? 'on' : ''}" onclick="pickUnits(${u})">${u}</button>`).join('')}
      <input type="number" min="1" value="${pick.units}" onchange="pickUnits(this.value)" title="Units"> <span class="muted">× ${money(race.price)}</span></div>
    ${pick.bet === 'forecast' ? `<p class="warn">${pick.first ? `1st: #${pick.first} — now tap the horse for 2nd.` : 'Tap the horse for 1st, then the horse for 2nd.'}</p>` : ''}
    <div class="grid">${race.runners.map(x => `<button onclick="tapRunner(${x.no})" style="text-align:left"><span class="big">${x.no}</span> ${esc(x.name || 'Horse ' + x.no)}
      ${x.owner ? `<br><span class="muted">${esc(x.owner)}</span>` : ''}${race.mode === 'fixed' ? `<br><span class="warn">${esc(x.price)}</span>` : ''}</button>`).join('')}</div>` : ''}
  </div>
  <div class="card">
    <h3>Slip</h3>
    ${slip.lines.length ? `<table>${slip.lines.map((l, i) => `<tr><td>Race ${raceOf(l.raceId).number}</td><td>${esc(sel(l))}</td>
      <td class="n">${l.units} × ${money(raceOf(l.raceId).price)}</td><td class="n">${money(l.units * raceOf(l.raceId).price)}</td>
      <td><button onclick="dropLine(${i})">✕</button></td></tr>`).join('')}</table>` : '<p class="muted">Tap a horse to put a bet on the slip.</p>'}
    <div class="row"><span class="big">${money(total)}</span>
      <button class="${slip.pay === 'cash' ? 'on' : ''}" onclick="payBy('cash')">Cash</button><button class="${slip.pay === 'card' ? 'on' : ''}" onclick="payBy('card')">Card</button>
      <button class="primary" onclick="act(sell)">Sell</button>${slip.lines.length ? '<button onclick="clearSlip()">Clear</button>' : ''}</div>
  </div>
  ${lastSale ? `<div class="card"><h3>Last sale ${lastSale.cancelled ? '<span class="bad">cancelled</span>' : ''}</h3>
    <table>${lastSale.tickets.map(t => `<tr><td class="code">${esc(t.code)} ${esc(t.check)}</td><td>Race ${t.raceNumber}</td><td>${esc(t.selection)}</td><td class="n">${money(t.amount)}</td></tr>`).join('')}</table>
    <div class="row"><b>${money(lastSale.total)} ${lastSale.tickets[0].payMethod}</b>
      ${lastSale.printError ? `<span class="bad">Not printed: ${esc(lastSale.printError)}</span>` : ''}
      ${lastSale.browserPrint ? '<button onclick="printTickets(lastSale.tickets)">Print again</button>' : ''}
      ${cancelable ? `<button class="danger" onclick="act(cancelSale)">${lastSale.printError ? 'Cancel this sale' : 'Cancel last sale'}</button>` : ''}</div></div>` : ''}`;
}

function pickRace(id) { pick.raceId = id; pick.first = null; renderSell(); }
function pickBet(b) { pick.bet = b; pick.first = null; renderSell(); }
function pickUnits(u) { u = Math.floor(Number(u)); if (u >= 1) pick.units = u; renderSell(); }
function payBy(p) { slip.pay = p; renderSell(); }
function dropLine(i) { slip.lines.splice(i, 1); slip.requestId = null; renderSell(); }
function clearSlip() { slip.lines = []; slip.requestId = null; renderSell(); }

function tapRunner(no) {
  const line = { raceId: pick.raceId, bet: pick.bet, horse: no, units: pick.units };
  if (pick.bet === 'forecast') {
    if (!pick.first) { pick.first = no; renderSell(); return; }
    if (pick.first === no) return;
    Object.assign(line, { horse: pick.first, sel: [pick.first, no] });
    pick.first = null;
  }
  slip.lines.push(line);
  slip.requestId = null;   // a changed slip is a new sale
  renderSell();
}

async function sell() {
  slip.requestId = slip.requestId || reqId();   // kept until the sale is answered, so a retry never sells twice
  const res = await call('/api/sell', { lines: slip.lines, payMethod: slip.pay, requestId: slip.requestId });
  lastSale = res;
  slip.lines = []; slip.requestId = null; slip.pay = null;
  if (res.replayed) toast('That sale had already gone through — here are its tickets.');
  if (res.browserPrint) printTickets(res.tickets);
  else if (res.printError) toast('The tickets did not print: ' + res.printError, true);
  await load();
}

async function cancelSale() {
  if (!confirm(`Cancel this sale and refund ${money(lastSale.total)}?`)) return;
  const r = await call(`/api/sales/${lastSale.txn}/void`, {});
  lastSale.cancelled = true;
  toast(`${r.count} ticket(s) cancelled — refund ${money(r.total)}.`);
  await load();
}

/** Browser printer mode: the page prints the tickets itself (the shell prints without asking, --kiosk-printing). */
function printTickets(tickets, reprint) {
  const ev = S.event;
  printOnly(tickets.map(t => `<div class="ticket">
    ${reprint ? '<b>*** REPRINT ***</b><br>' : ''}<b>${esc(String(ev.name).toUpperCase())}</b><br>${esc([ev.venue, ev.date].filter(Boolean).join(' - '))}<hr>
    <b style="font-size:20px">RACE ${t.raceNumber}</b><br>${esc(t.raceName || '')}<br>
    <b>*** ${esc(t.bet.toUpperCase())}${t.odds ? ' @ ' + esc(t.odds) : ''} ***</b><br><b style="font-size:18px">${esc(t.selection)}</b><br>
    ${t.units} x ${money(t.price)} = ${money(t.amount)}<br><br>
    <b style="font-size:20px">TICKET ${esc(t.code)} &nbsp; CHECK ${esc(t.check)}</b><br>${new Date(t.soldAt).toLocaleString()}<hr>
    ${esc(ev.ticketFooter || '')}${ev.charityName ? '<br>Supporting ' + esc(ev.charityName) : ''}</div>`).join(''));
}

/** Prints only what is given, in place of the page. */
function printOnly(html) {
  $('#print').innerHTML = html;
  document.body.classList.add('print-tickets');
  window.print();
  document.body.classList.remove('print-tickets');
}

// ---------- Races ----------

function placeInput(r, i) { return `<input id="place-${r.id}-${i}" size="6" placeholder="${Tote.ordinal(i + 1)}" title="${Tote.ordinal(i + 1)} — for a dead heat give both numbers, e.g. 3,5">`; }

function renderRaces() {
  $('#races').innerHTML = S.races.map(r => {
    const fixed = r.mode === 'fixed';
    const featured = S.featuredRaceId === r.id;
    const runners = r.runners.map(x => `<tr><td>${x.no}</td><td>${esc(x.name || 'Horse ' + x.no)}</td><td class="muted">${esc(x.owner)}</td><td class="n">${x.units || 0}</td>
      <td class="n">${esc(fixed ? x.price : r.status === 'resulted' ? '' : x.live)}</td>${fixed ? `<td class="n">${money(x.liability)}</td>` : ''}</tr>`).join('');
    const btn = (action, text, cls) => `<button class="${cls || ''}" onclick="act(() => raceAction('${r.id}', '${action}'))">${text}</button>`;
    return `<div class="card" data-race="${r.id}">
      <h2>${esc(r.label)} <span class="pill ${r.status}">${Tote.statusText(r)}</span> ${featured ? '<span class="pill">on the TV</span>' : ''}
        ${r.closesAt && r.canSell ? `<span class="warn" data-closes="${r.closesAt}"></span>` : ''}</h2>
      <p>${fixed ? 'Fixed odds' : 'Tote'} · ${money(r.price)} a unit · pool <b>${money(r.pool)}</b> (${r.tickets} tickets, ${r.units} units)
        ${r.placePool || r.forecastPool ? ` · win ${money(r.winPool)}, place ${money(r.placePool)}, forecast ${money(r.forecastPool)}` : ''}
        ${r.carryIn ? ` · <span class="warn">jackpot carried in ${money(r.carryIn)}</span>` : ''}
        ${fixed ? ` · most we could pay out on one horse ${money(r.maxLiability)}` : ''}</p>
      <table><tr><th>#</th><th>Horse</th><th>Owner</th><th class="n">Units</th><th class="n">${fixed ? 'Price' : S.event.payoutDisplay === 'payout' ? 'Pays' : 'Odds'}</th>${fixed ? '<th class="n">Liability</th>' : ''}</tr>${runners}</table>
      ${r.dividends ? `<h3>Dividends</h3><table>${r.dividends.map(d => `<tr><td>${esc(d.bet)}</td><td>${esc(d.sel)}</td><td class="n">${esc(d.text)}</td></tr>`).join('')}</table>
        <p class="muted">Winnings due ${money(r.payoutsDue)} · charity ${money(r.charityTotal)}${r.carryOut ? ` · jackpot to the next race ${money(r.carryOut)}` : ''}</p>` : ''}
      ${r.abandoned ? '<p class="warn">Abandoned — every ticket gets its stake back.</p>' : ''}
      <div class="row">
        ${r.status === 'upcoming' ? btn('open', 'Open tote') : ''}
        ${r.canSell ? `<button onclick="act(() => raceAction('${r.id}', 'countdown', { seconds: ${Number(S.event.countdownMins) * 60} }))">Countdown ${S.event.countdownMins} min</button>` : ''}
        ${r.canSell && r.closesAt ? `<button onclick="act(() => raceAction('${r.id}', 'countdown', { seconds: null }))">Stop countdown</button>` : ''}
        ${r.canSell ? btn('close', 'Close tote', 'primary') : ''}
        ${r.status === 'closed' ? btn('reopen', 'Reopen') + `${[0, 1, 2].map(i => placeInput(r, i)).join('')}<button class="primary" onclick="act(() => result('${r.id}'))">Result</button>` : ''}
        ${r.status !== 'resulted' && r.status !== 'upcoming' ? btn('abandon', 'Abandon', 'danger') : ''}
        ${r.status === 'resulted' ? btn('undo', 'Undo result', 'danger') : ''}
        ${featured ? '' : `<button onclick="act(() => call('/api/config', { featuredRaceId: '${r.id}' }).then(load))">Feature on the TV</button>`}
        <button onclick="act(() => printJob('race', { raceId: '${r.id}' }))">Print race summary</button>
      </div></div>`;
  }).join('');
  tick();
}

async function raceAction(id, action, body) {
  if (action === 'abandon' && !confirm('Abandon this race? Every ticket on it gets its stake back.')) return;
  if (action === 'undo' && !confirm('Undo this result?')) return;
  await call(`/api/races/${id}/${action}`, body || {});
  await load();
}

async function result(id) {
  const placings = [0, 1, 2].map(i => $(`#place-${id}-${i}`).value.split(/[^0-9]+/).filter(Boolean).map(Number)).filter(p => p.length);
  await raceAction(id, 'result', { placings });
}

/** Countdowns on the Races screen, by the server's clock. */
function tick() {
  document.querySelectorAll('[data-closes]').forEach(el => {
    const left = Math.max(0, Number(el.dataset.closes) - (Date.now() + clockOffset));
    el.textContent = 'closes in ' + Tote.clock(left);
  });
}
setInterval(tick, 1000);

// ---------- Pay ----------

let payTicket = null;

function renderPay() {
  $('#uncollected').innerHTML = S.uncollected.length
    ? `<table>${S.uncollected.map(t => `<tr><td class="code">${esc(t.code)}</td><td>Race ${t.raceNumber}</td><td>${esc(t.selection)}</td><td class="n">${money(t.pays)}</td>
        <td><button onclick="act(() => lookUp('${t.serial}'))">Open</button></td></tr>`).join('')}</table>` : '<p class="muted">None.</p>';
  if (payTicket) act(() => lookUp(String(payTicket.serial), '', true));
}

/** A scanner types the code and its two check letters, then Enter; a typed code alone is fine too. */
function findTicket() {
  const m = $('#payCode').value.trim().toUpperCase().match(/^0*(\d+)\s*([A-Z]{2})?$/);
  if (!m) { toast('Type the ticket number, or scan its barcode.', true); return; }
  act(() => lookUp(m[1], m[2] || ''));
}

async function lookUp(serial, check, quiet) {
  let t;
  try { t = await Tote.api(`/api/tickets/${serial}${check ? '?c=' + check : ''}`); }
  catch (e) { if (!quiet) toast(e.message, true); payTicket = null; $('#payTicket').innerHTML = ''; return; }
  payTicket = t;
  const race = raceOf(t.raceId) || {};
  const state = t.status === 'void' ? '<span class="bad">Void</span>' : t.paidAt ? `<span class="good">Paid ${money(t.paidAmount)}</span>`
    : t.raceStatus !== 'resulted' ? `<span class="muted">${Tote.statusText(race)} — not resulted yet</span>`
    : t.pays > 0 ? `<span class="warn big">Pays ${money(t.pays)}</span>` : '<span class="muted">Not a winner</span>';
  $('#payTicket').innerHTML = `<div class="card"><div class="code">${esc(t.code)} ${esc(t.check)}</div>
    <p>Race ${t.raceNumber} ${esc(t.raceName || '')} · ${esc(t.selection)}${t.odds ? ' @ ' + esc(t.odds) : ''} · ${t.units} × ${money(t.price)} = ${money(t.amount)} ${t.payMethod}</p>
    <p>${state}</p><div class="row">
    ${t.status !== 'void' && !t.paidAt && t.pays > 0 ? `<button class="primary" onclick="act(() => ticketAction('pay'))">Pay ${money(t.pays)}</button>` : ''}
    ${t.paidAt ? `<button class="danger" onclick="act(() => ticketAction('unpay', 'Why undo this payment?'))">Undo payment</button>` : ''}
    ${t.status !== 'void' && race.canSell ? `<button class="danger" onclick="act(() => ticketAction('void', 'Why void this ticket?'))">Void</button>` : ''}
    ${t.status !== 'void' ? `<button onclick="act(() => ticketAction('reprint'))">Reprint</button>` : ''}</div></div>`;
}

async function ticketAction(action, ask) {
  const body = {};
  if (ask) { const reason = prompt(ask); if (reason === null) return; body.reason = reason; }
  const r = await call(`/api/tickets/${payTicket.serial}/${action}`, body);
  if (action === 'pay') toast(`Paid ${money(r.paid)}.`);
  if (action === 'reprint' && r.browserPrint) printTickets([r.ticket], true);
  await load();
}

$('#payCode').addEventListener('keydown', e => { if (e.key === 'Enter') findTicket(); });
if ('BarcodeDetector' in window) $('#camera').hidden = false;

/** The phone camera reads the ticket's barcode where the browser has BarcodeDetector (needs the HTTPS address). */
async function scanWithCamera() {
  let stream;
  try { stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment' } }); }
  catch (e) { toast('The camera could not start: ' + e.message + ' (phones need the https:// staff address).', true); return; }
  const o = overlay('<h3>Point the camera at the barcode</h3><video autoplay playsinline muted style="width:100%;max-height:60vh"></video><button>Stop</button>');
  const video = o.querySelector('video');
  video.srcObject = stream;
  let done = false;
  const stop = () => { done = true; stream.getTracks().forEach(t => t.stop()); o.remove(); };
  o.querySelector('button').onclick = stop;
  const detector = new BarcodeDetector();
  while (!done) {
    try {
      const codes = await detector.detect(video);
      if (codes.length) { stop(); $('#payCode').value = codes[0].rawValue; findTicket(); }
    } catch { }
    await new Promise(r => setTimeout(r, 250));
  }
}

// ---------- Money ----------

async function printJob(job, body) {
  if (S.printer.mode === 'browser') {
    // Browser printer mode: a race summary prints that race's card from the Races screen, without its buttons;
    // the cash-up and end of event print the figures shown on the Money screen.
    if (job === 'race') {
      const card = $(`#races [data-race="${body.raceId}"]`).cloneNode(true);
      card.querySelector('.row').remove();
      printOnly(card.outerHTML);
      return;
    }
    const m = $('#money');
    m.classList.add('print-me');
    window.print();
    m.classList.remove('print-me');
    return;
  }
  await call('/api/print/' + job, body || {});
  toast('Sent to the printer.');
}

function renderMoney() {
  const s = S.summary;
  const line = (label, value, cls) => `<tr><td>${label}</td><td class="n ${cls || ''}">${value}</td></tr>`;
  const tills = S.cashup.slice();
  if (Tote.terminal() && !tills.some(r => r.terminal === Tote.terminal()))
    tills.push({ terminal: Tote.terminal(), float: 0, cashSales: 0, cardSales: 0, paid: 0, expected: 0, counted: null });
  $('#money').innerHTML = `
  <div class="card"><h2>Summary</h2><table>
    ${line('Total receipts', money(s.receipts))}${line('Cash / card', money(s.cashSales) + ' / ' + money(s.cardSales))}
    ${line('Tickets sold', s.tickets)}${line('Voided tickets', `${s.voids} (${money(s.voidValue)})`)}
    ${line('Winnings due', money(s.payoutsDue))}${line('Winnings paid', money(s.paid))}${line('Uncollected winnings', money(s.uncollected), 'warn')}
    ${s.pendingPools ? line('Pools not yet resulted', money(s.pendingPools)) : ''}
    ${line('<b>Charity</b>', '<b>' + money(s.charity) + '</b>', 'good')}
    ${s.ownerPrizes ? line('Owner prizes', '-' + money(s.ownerPrizes)) + line('<b>Charity after prizes</b>', '<b>' + money(s.charityAfterPrizes) + '</b>', 'good') : ''}
    ${line('<b>Cash taken less paid out</b>', '<b>' + money(s.cashInHand) + '</b>')}</table></div>
  <div class="card"><h3>By race</h3><table><tr><th>Race</th><th>Status</th><th class="n">Pool</th><th class="n">Charity</th></tr>
    ${s.races.map(r => `<tr><td>${esc(r.label)}</td><td>${esc(r.status)}</td><td class="n">${money(r.pool)}</td><td class="n">${money(r.charity)}</td></tr>`).join('')}</table>
    ${s.ownerPrizeList.length ? `<h3>Owner prizes</h3><table>${s.ownerPrizeList.map(p => `<tr><td>Race ${p.race}</td><td>#${p.no} ${esc(p.name)}</td><td>${esc(p.owner)}</td><td class="n">${money(p.amount)}</td></tr>`).join('')}</table>` : ''}</div>
  <div class="card"><h3>Cash-up by till</h3>
    <table><tr><th>Till</th><th class="n">Float</th><th class="n">Cash sales</th><th class="n">Card sales</th><th class="n">Winnings paid</th><th class="n">Expected in drawer</th><th class="n">Counted</th><th class="n">Over / short</th></tr>
    ${tills.map(r => `<tr><td>${esc(r.terminal)}</td><td class="n"><input type="number" step="0.01" min="0" data-float="${esc(r.terminal)}" value="${r.float || ''}"></td>
      <td class="n">${money(r.cashSales)}</td><td class="n">${money(r.cardSales)}</td><td class="n">${money(-r.paid)}</td><td class="n"><b>${money(r.expected)}</b></td>
      <td class="n"><input type="number" step="0.01" min="0" data-counted="${esc(r.terminal)}" value="${r.counted ?? ''}"></td>
      <td class="n ${r.variance < 0 ? 'bad' : 'good'}">${r.variance === undefined ? '' : money(r.variance)}</td></tr>`).join('')}</table>
    <button class="primary" onclick="act(saveCashup)">Save the cash-up</button></div>
  <div class="card row"><button onclick="act(() => printJob('cashup'))">Print cash-up</button><button onclick="act(() => printJob('end'))">Print end of event</button>
    <select id="summaryRace">${S.races.map(r => `<option value="${r.id}">Race ${r.number}</option>`).join('')}</select>
    <button onclick="act(() => printJob('race', { raceId: $('#summaryRace').value }))">Print race summary</button></div>`;
}

async function saveCashup() {
  const floats = {}, counted = {};
  document.querySelectorAll('[data-float]').forEach(i => floats[i.dataset.float] = i.value);
  document.querySelectorAll('[data-counted]').forEach(i => counted[i.dataset.counted] = i.value);
  await call('/api/cashup', { floats, counted });
  document.activeElement.blur();
  await load();
  toast('Cash-up saved.');
}

// ---------- Settings ----------

const CHOICES = {
  payoutDisplay: ['odds', 'decimal', 'payout'], oddsRounding: ['down', 'nearest'], defaultMode: ['tote', 'fixed'], unwon: ['charity', 'rollover'],
  placeTerms: ['auto', '2', '3'], defaultPay: ['cash', 'card'], wifiSecurity: ['WPA', 'WEP', 'nopass'], rounding: [0.01, 0.05, 0.1, 0.5, 1],
};
const GROUPS = [
  ['Event', ['name', 'date', 'organiser', 'venue', 'charityName', 'charityPct', 'charityTarget', 'ticketPrice', 'defaultRunners', 'defaultMode', 'wizardDone']],
  ['Selling', ['tapUnits', 'maxUnits', 'quickCash', 'defaultPay', 'keyboardSell', 'betPlace', 'betForecast', 'betReverse', 'placeTerms', 'maxLiability', 'bookOverround', 'countdownMins', 'autoClose', 'autoNextRace', 'autoNextDelay']],
  ['Payouts', ['rounding', 'payoutDisplay', 'oddsRounding', 'minReturn', 'unwon', 'ownerPrize', 'ownerFee', 'requireVideo']],
  ['Tickets', ['ticketFooter', 'qrOnTickets', 'ticketShowOwner', 'ticketShowSponsor', 'ticketShowOdds', 'ticketsOneSlip']],
  ['TV display', ['showLivePool', 'showLiveOdds', 'ticker', 'tvUpcomingText', 'tvOpenText', 'tvClosedText', 'tvResultText', 'tvShowOwners', 'tvShowJackpot', 'tvLiveQr',
    'tvFinalCountdown', 'tvAttract', 'tvOddsMoves', 'tvPhotoFinish', 'tvOwnersBoard', 'winnerSeconds', 'closedSeconds', 'sound', 'soundVolume', 'speech', 'speechRate', 'announcePayouts']],
  ['Guest Wi-Fi', ['wifiName', 'wifiPassword', 'wifiSecurity']],
  ['Horse names', ['horseNames']],
];
const label = k => (k.charAt(0).toUpperCase() + k.slice(1).replace(/([A-Z])/g, ' $1').toLowerCase()).replace(/^Tv /, 'TV ');

function field(key, value, prefix) {
  const id = `${prefix}-${key}`;
  if (CHOICES[key]) return `<label>${label(key)} <select id="${id}">${CHOICES[key].map(c => `<option ${String(c) === String(value) ? 'selected' : ''}>${c}</option>`).join('')}</select></label>`;
  if (typeof value === 'boolean') return `<label><input type="checkbox" id="${id}" ${value ? 'checked' : ''}> ${label(key)}</label>`;
  if (key === 'horseNames') return `<label style="width:100%">One name a line; "Name the horses" takes these first<textarea id="${id}">${esc(value)}</textarea></label>`;
  if (typeof value === 'number') return `<label>${label(key)} <input type="number" step="any" id="${id}" value="${value}"></label>`;
  return `<label>${label(key)} <input id="${id}" value="${esc(value)}"></label>`;
}

function readFields(obj, prefix) {
  const out = {};
  for (const [key, value] of Object.entries(obj)) {
    const el = document.getElementById(`${prefix}-${key}`);
    if (!el) continue;
    out[key] = el.type === 'checkbox' ? el.checked : typeof value === 'number' && el.value !== '' && !isNaN(el.value) ? Number(el.value) : el.value;
  }
  return out;
}

let setup = [];
let videos = [];

async function renderSettings() {
  setup = S.races.map(r => ({ id: r.id, name: r.name, sponsor: r.sponsor, price: r.price, mode: r.mode, charityPct: r.charityPct, video: r.video,
    runners: r.runners.map(x => ({ no: x.no, name: x.name, owner: x.owner, odds: x.odds, ownerPaid: x.ownerPaid })) }));
  try { videos = (await Tote.api('/api/media')).files; } catch { videos = []; }
  const ev = S.event;
  const grouped = GROUPS.flatMap(g => g[1]);
  const groups = GROUPS.concat([['Other', Object.keys(ev).filter(k => !grouped.includes(k))]]).filter(g => g[1].length);
  $('#settings').innerHTML = `
    ${groups.map(([title, keys]) => `<div class="card"><h2>${title}</h2>${keys.filter(k => k in ev).map(k => field(k, ev[k], 'ev')).join('')}</div>`).join('')}
    <div class="card"><h2>Races</h2><div id="setupRaces"></div>
      <div class="row">Field size <select id="fieldSize">${S.runnerOptions.map(n => `<option ${n === ev.defaultRunners ? 'selected' : ''}>${n}</option>`).join('')}</select>
        <button onclick="addRace()">Add a race</button>
        <label>Featured race on the TV <select id="featured">${S.races.map(r => `<option value="${r.id}" ${r.id === S.featuredRaceId ? 'selected' : ''}>Race ${r.number}</option>`).join('')}</select></label></div></div>
    <div class="card row"><button class="primary" onclick="act(saveSettings)">Save settings and races</button><span class="muted">Nothing changes until you save.</span></div>
    <div class="card"><h2>Staff PINs</h2>
      <p class="muted">4 to 8 digits. The seller PIN lets other devices sell and pay; the manager PIN lets them do everything else. A blank PIN asks for nothing. This PC never asks.</p>
      <label>Manager PIN <input id="managerPin" inputmode="numeric" placeholder="${S.security.managerSet ? 'set — type to change' : 'not set'}"></label>
      <label>Seller PIN <input id="sellerPin" inputmode="numeric" placeholder="${S.security.sellerSet ? 'set — type to change' : 'not set'}"></label>
      <button onclick="act(savePins)">Save PINs</button>
      <button onclick="act(() => savePins(true))">Clear both PINs</button></div>`;
  renderSetupRaces();
}

function renderSetupRaces() {
  $('#setupRaces').innerHTML = setup.map((r, i) => `<div class="card" style="background:var(--alt)">
    <div class="row"><b>Race ${i + 1}</b>
      <input placeholder="Race name" value="${esc(r.name)}" oninput="setup[${i}].name = this.value">
      <input placeholder="Sponsor" maxlength="80" value="${esc(r.sponsor)}" oninput="setup[${i}].sponsor = this.value">
      <label>Price <input type="number" step="0.01" min="0.01" value="${r.price}" oninput="setup[${i}].price = this.value"></label>
      <select onchange="setup[${i}].mode = this.value; renderSetupRaces()"><option value="tote" ${r.mode === 'tote' ? 'selected' : ''}>Tote</option><option value="fixed" ${r.mode === 'fixed' ? 'selected' : ''}>Fixed odds</option></select>
      <label>Charity % <input type="number" min="0" max="100" placeholder="event's" value="${r.charityPct ?? ''}" oninput="setup[${i}].charityPct = this.value === '' ? null : Number(this.value)"></label>
      <label>Video <select onchange="setup[${i}].video = this.value"><option value="">none</option>${videos.map(v => `<option ${v.file === r.video ? 'selected' : ''} value="${esc(v.file)}">${esc(v.name)}</option>`).join('')}
        ${r.video && !videos.some(v => v.file === r.video) ? `<option selected value="${esc(r.video)}">${esc(r.video)} (missing)</option>` : ''}</select></label>
      <button onclick="act(() => nameHorses(${i}))">Name the horses</button>
      ${r.mode === 'fixed' ? `<button onclick="act(() => makeBook(${i}))">Make a book</button>` : ''}
      <button onclick="setup[${i}].runners.push({ no: setup[${i}].runners.length + 1, name: '', owner: '', odds: '', ownerPaid: false }); renderSetupRaces()">+ horse</button>
      <button onclick="setup[${i}].runners.pop(); renderSetupRaces()">− horse</button>
      <button class="danger" onclick="setup.splice(${i}, 1); renderSetupRaces()">Remove race</button></div>
    <table><tr><th>#</th><th>Horse</th><th>Owner</th>${r.mode === 'fixed' ? '<th>Odds</th>' : ''}<th>Owner paid</th></tr>
    ${r.runners.map((x, j) => `<tr><td>${x.no}</td><td><input maxlength="60" value="${esc(x.name)}" oninput="setup[${i}].runners[${j}].name = this.value"></td>
      <td><input maxlength="60" value="${esc(x.owner)}" oninput="setup[${i}].runners[${j}].owner = this.value"></td>
      ${r.mode === 'fixed' ? `<td><input size="7" placeholder="5/1" value="${esc(x.odds)}" oninput="setup[${i}].runners[${j}].odds = this.value"></td>` : ''}
      <td><input type="checkbox" ${x.ownerPaid ? 'checked' : ''} onchange="setup[${i}].runners[${j}].ownerPaid = this.checked"></td></tr>`).join('')}</table></div>`).join('');
}

function addRace() {
  const n = Number($('#fieldSize').value);
  setup.push({ name: '', sponsor: '', price: S.event.ticketPrice, mode: S.event.defaultMode, charityPct: null, video: '',
    runners: Array.from({ length: n }, (_, k) => ({ no: k + 1, name: '', owner: '', odds: '', ownerPaid: false })) });
  renderSetupRaces();
}

async function nameHorses(i) {
  const used = setup.flatMap(r => r.runners.map(x => x.name)).filter(Boolean);
  const empty = setup[i].runners.filter(x => !x.name);
  const { names } = await call('/api/horse-names', { count: empty.length, used });
  empty.forEach((x, k) => x.name = names[k]);
  renderSetupRaces();
}

async function makeBook(i) {
  const r = setup[i];
  const { odds } = await call(`/api/races/${r.id || 'new'}/book`, { count: r.runners.length });
  r.runners.forEach((x, k) => x.odds = odds[k]);
  renderSetupRaces();
}

async function saveSettings() {
  await call('/api/config', { event: readFields(S.event, 'ev'), races: setup, featuredRaceId: $('#featured').value || null });
  toast('Settings saved.');
  await load();
  renderSettings();
}

async function savePins(clear) {
  const body = clear ? { managerPin: '', sellerPin: '' } : {};
  if (!clear) for (const k of ['managerPin', 'sellerPin']) if ($('#' + k).value.trim()) body[k] = $('#' + k).value.trim();
  await call('/api/security', body);
  toast('Staff PINs saved.');
  await load();
  renderSettings();
}

// ---------- Printer ----------

async function renderPrinter() {
  const p = S.printer;
  const browser = p.mode === 'browser';   // the test prints are receipt-printer jobs
  let list = { printers: [] };
  try { list = await Tote.api('/api/printers'); } catch { }
  $('#printer').innerHTML = `<div class="card"><h2>Printer</h2>
    <label>Mode <select id="pr-mode">${[['browser', 'Browser (this page prints)'], ['network', 'Network receipt printer'], ['windows', 'Windows printer']]
      .map(([v, t]) => `<option value="${v}" ${p.mode === v ? 'selected' : ''}>${t}</option>`).join('')}</select></label>
    <label>Paper width <select id="pr-width">${[80, 58].map(w => `<option ${Number(p.width) === w ? 'selected' : ''}>${w}</option>`).join('')}</select> mm</label>
    <label>Profile <select id="pr-profile">${S.profiles.map(x => `<option value="${x.id}" ${p.profile === x.id ? 'selected' : ''}>${esc(x.name)}</option>`).join('')}</select></label>
    <h3>Network</h3><label>Printer IP address <input id="pr-networkHost" value="${esc(p.networkHost)}" placeholder="192.168.1.50"></label>
    <label>Port <input id="pr-networkPort" type="number" value="${p.networkPort}"></label>
    <h3>Windows</h3><label>Windows printer <select id="pr-windowsPrinter" onchange="printerWarning()"><option value="">choose…</option>
      ${list.printers.map(x => `<option ${x.name === p.windowsPrinter ? 'selected' : ''} data-ordinary="${x.ordinary}">${esc(x.name)}</option>`).join('')}</select></label>
    <span id="printerWarning" class="warn"></span> ${list.error ? `<p class="muted">${esc(list.error)}</p>` : ''}
    <div class="row"><button class="primary" onclick="act(savePrinter)">Save</button>
      ${browser ? '' : `<button onclick="act(() => printJob('test'))">Test ticket</button><button onclick="act(() => printJob('barcode'))">Barcode test</button>
      <button onclick="act(() => printJob('discovery'))">Discovery</button>`}</div>
    ${browser ? '' : '<p class="muted">Save before testing. Discovery prints each barcode format once: pick the profile whose barcode scans.</p>'}</div>`;
  printerWarning();
}

function printerWarning() {
  const o = $('#pr-windowsPrinter').selectedOptions[0];
  $('#printerWarning').textContent = o && o.dataset.ordinary === 'true'
    ? 'This looks like an ordinary office printer, not a receipt printer: tickets and barcodes may not come out right.' : '';
}

async function savePrinter() {
  const p = { mode: $('#pr-mode').value, width: Number($('#pr-width').value), profile: $('#pr-profile').value,
    networkHost: $('#pr-networkHost').value.trim(), networkPort: Number($('#pr-networkPort').value), windowsPrinter: $('#pr-windowsPrinter').value };
  await call('/api/config', { printer: p });
  toast('Printer saved.');
  await load();
  renderPrinter();
}

// ---------- Race Display ----------

async function renderDisplay() {
  let lib;
  try { lib = await Tote.api('/api/media'); } catch (e) { toast(e.message, true); return; }
  mediaStatus = lib.status;
  const m = S.media;
  $('#display').innerHTML = `<div class="card"><h2>Race Display</h2>
    <div class="row"><button class="primary" onclick="window.open('/display', 'toteDisplay')">Open display window</button>
      <span class="muted">Put the display window on the TV. Guests follow on <b>/live</b>.</span></div>
    <iframe src="/display?preview=1" title="Display preview" style="width:640px;max-width:100%;height:360px;border:0;border-radius:10px;margin-top:10px"></iframe></div>
  <div class="card"><h3>Race videos</h3>
    <div class="row"><button onclick="act(() => media('control', { cmd: 'pause' }))">Pause</button><button onclick="act(() => media('control', { cmd: 'resume' }))">Resume</button>
      <button onclick="act(() => media('control', { cmd: 'restart' }))">Restart</button>
      <input id="seekTo" type="number" min="0" placeholder="seconds"><button onclick="act(() => media('control', { cmd: 'seek', value: Number($('#seekTo').value) }))">Seek</button>
      <label>Volume <input type="range" min="0" max="1" step="0.05" value="${m.volume}" onchange="act(() => media('control', { cmd: 'volume', value: Number(this.value) }))"></label>
      <button class="danger" onclick="act(() => media('stop'))">Stop</button></div>
    <p id="mediaStatus"></p>
    <table><tr><th>Race</th><th>Video</th><th></th></tr>${S.races.filter(r => r.video).map(r => `<tr><td>Race ${r.number}</td><td>${esc(r.video)}</td>
      <td><button onclick="act(() => media('play', { file: ${esc(JSON.stringify(r.video))}, raceId: '${r.id}' }))">Play</button></td></tr>`).join('')}</table>
    <h3>Library <span class="muted">${esc(lib.folder)}</span></h3>
    <table>${lib.files.map(v => `<tr><td>${esc(v.name)}</td><td class="muted">${esc(v.file)}</td><td class="n">${(v.size / 1048576).toFixed(1)} MB</td>
      <td>${v.browserOk ? '' : '<span class="warn">VLC only</span>'}</td><td><button onclick="act(() => media('play', { file: ${esc(JSON.stringify(v.file))} }))">Play</button></td></tr>`).join('')
      || '<tr><td class="muted">No videos in the folder yet.</td></tr>'}</table></div>
  <div class="card"><h3>Media settings</h3>
    ${field('folder', m.folder, 'md')}<label>Player <select id="md-player"><option value="display" ${m.player === 'display' ? 'selected' : ''}>TV display window</option>
      <option value="vlc" ${m.player === 'vlc' ? 'selected' : ''}>VLC</option></select></label>
    ${field('autoPlay', m.autoPlay, 'md')}${field('autoPlayDelay', m.autoPlayDelay, 'md')}${field('volume', m.volume, 'md')}
    ${field('vlcPath', m.vlcPath, 'md')}${field('vlcScreen', m.vlcScreen, 'md')}
    <p class="${lib.vlc ? 'good' : 'muted'}">${lib.vlc ? 'VLC found: ' + esc(lib.vlc) : 'VLC was not found; set its path to use it.'}</p>
    <button class="primary" onclick="act(saveMedia)">Save</button></div>`;
  renderMediaStatus();
}

function renderMediaStatus() {
  const el = $('#mediaStatus');
  if (!el || !mediaStatus) return;
  const s = mediaStatus;
  el.textContent = s.state === 'idle' ? 'Nothing playing.'
    : `${s.state} · ${s.file} · ${Math.round(s.time)}s of ${Math.round(s.duration) || '?'}s · on ${s.player === 'vlc' ? 'VLC' : 'the TV display'}`;
}

async function media(cmd, body) { mediaStatus = await call('/api/media/' + cmd, body || {}); renderMediaStatus(); }

async function saveMedia() {
  await call('/api/config', { media: Object.assign(readFields(S.media, 'md'), { player: $('#md-player').value }) });
  toast('Media settings saved.');
  await load();
  renderDisplay();
}

// ---------- Admin ----------

async function renderAdmin() {
  let health = {}, backups = [], audit = [];
  try { [health, backups, audit] = await Promise.all([Tote.api('/api/health'), Tote.api('/api/backups'), Tote.api('/api/audit?limit=200')]); }
  catch (e) { if (e.login) signIn(e.message); else toast(e.message, true); return; }
  $('#admin').innerHTML = `
  <div class="card"><h2>Save and load</h2><div class="row">
    <button onclick="act(() => exportFile(false))">Export settings and races</button><button onclick="act(() => exportFile(true))">Export everything (with tickets)</button>
    <label>Import a file <input type="file" accept=".json,application/json" onchange="act(() => importFile(this))"></label></div></div>
  <div class="card"><h2>Start again</h2><p class="muted">Each makes a restore point first.</p><div class="row">
    <button class="danger" onclick="act(() => admin('clear', 'Clear every ticket and result? The races and settings stay.'))">Clear tickets</button>
    <button class="danger" onclick="act(() => admin('reset', 'Reset the event? Races, tickets and event settings go; printer and media settings stay.'))">Reset</button>
    <button class="danger" onclick="act(() => admin('factory-reset', 'Factory reset? Everything goes back to how it was when ToteFlow was installed.'))">Factory reset</button></div></div>
  <div class="card"><h2>Restore points</h2><button onclick="act(async () => { await call('/api/backups', {}); renderAdmin(); })">Make one now</button>
    <table>${backups.map(b => `<tr><td>${esc(b.name)}</td><td class="muted">${new Date(b.at).toLocaleString()}</td><td class="n">${(b.size / 1024).toFixed(0)} KB</td>
      <td><button onclick="act(() => restore(${esc(JSON.stringify(b.name))}))">Restore</button></td></tr>`).join('') || '<tr><td class="muted">None yet.</td></tr>'}</table></div>
  <div class="card"><h2>File health</h2><p>${health.quickCheck === 'ok' ? '<span class="good">The tote file is healthy.</span>' : `<span class="bad">Check: ${esc(health.quickCheck)}</span>`}
    ${health.orphanTickets ? `<span class="bad">${health.orphanTickets} ticket(s) belong to no race.</span>` : ''}</p>
    <p class="muted">${esc(health.file)} · ${(health.size / 1024).toFixed(0)} KB · ToteFlow ${esc(health.version)}</p></div>
  <div class="card" id="updates" hidden><h2>Updates</h2><p id="updateStatus" class="muted"></p><button onclick="chrome.webview.postMessage({ type: 'updates' })">Updates…</button></div>
  <div class="card"><h2>Activity log</h2><button class="danger" onclick="act(clearLog)">Clear the log</button>
    <table><tr><th>When</th><th>Till</th><th>What</th><th>Detail</th></tr>${audit.map(a => `<tr><td class="muted">${new Date(a.at).toLocaleString()}</td>
      <td>${esc(a.terminal || '')}</td><td>${esc(a.label)}</td><td>${esc(a.detail || '')}</td></tr>`).join('')}</table></div>`;
  showUpdateStatus();
}

async function exportFile(full) {
  const data = await call('/api/export' + (full ? '?full=1' : ''));
  const a = document.createElement('a');
  a.href = URL.createObjectURL(new Blob([JSON.stringify(data, null, 2)], { type: 'application/json' }));
  a.download = `toteflow-${full ? 'everything' : 'settings'}-${new Date().toISOString().slice(0, 10)}.json`;
  a.click();
  URL.revokeObjectURL(a.href);
}

async function importFile(input) {
  const file = input.files[0];
  if (!file || !confirm(`Import ${file.name}? It replaces the races and tickets here (a restore point is made first).`)) return;
  await call('/api/import', await file.text());
  toast('Imported.');
  await load();
  renderAdmin();
}

async function admin(action, question) {
  if (!confirm(question)) return;
  await call('/api/admin/' + action, {});
  toast('Done — a restore point was made first.');
  await load();
  renderAdmin();
}

async function restore(name) {
  if (!confirm(`Restore ${name}? What is here now is kept as a restore point first.`)) return;
  await call('/api/backups/restore', { name });
  toast('Restored.');
  await load();
  renderAdmin();
}

async function clearLog() {
  if (!confirm('Clear the activity log?')) return;
  const r = await call('/api/audit/clear', {});
  toast(`${r.removed} entries cleared.`);
  renderAdmin();
}

// In the Windows shell: the update status that it posts, and a button that asks it for the update window.
let updateStatus = null;
function showUpdateStatus() {
  if (!window.chrome || !chrome.webview || !$('#updates')) return;
  $('#updates').hidden = false;
  $('#updateStatus').textContent = updateStatus ? updateStatus.text + (updateStatus.current ? ` (this is ToteFlow ${updateStatus.current})` : '') : '';
}
if (window.chrome && chrome.webview) chrome.webview.addEventListener('message', e => { if (e.data && e.data.type === 'updateStatus') { updateStatus = e.data; showUpdateStatus(); } });

// ---------- start ----------

document.querySelectorAll('nav [data-section]').forEach(b => b.onclick = () => show(b.dataset.section));
$('#tillName').onclick = askTill;
showTill();
show(section);
Tote.events({
  open: load,
  changed: reloadSoon,
  toast: d => toast(d.message, d.error),
  mediaStatus: d => { mediaStatus = d; renderMediaStatus(); },
});
if (!Tote.terminal()) askTill();
