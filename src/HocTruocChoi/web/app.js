'use strict';
// Trang của app: màn hình khoá (lock), bố mẹ (parent) và cài đặt (setup).
// Nói chuyện với cửa sổ bằng web message: {id, cmd, args} → trả lời cùng id; sự kiện {event}.

const mode = new URLSearchParams(location.search).get('mode') || 'lock';
const app = document.getElementById('app');
const pending = new Map();
let nextId = 1;
let state = null;

function call(cmd, args) {
  return new Promise((resolve, reject) => {
    const id = nextId++;
    pending.set(id, { resolve, reject });
    chrome.webview.postMessage({ id, cmd, args: args || {} });
  });
}
function local(cmd, args) { chrome.webview.postMessage({ local: true, cmd, args: args || {} }); }

chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.event) return onEvent(m);
  const p = pending.get(m.id);
  if (!p) return;
  pending.delete(m.id);
  if (m.ok) p.resolve(m.data); else p.reject(m);
});

// h('div.card', {onclick}, ...con): tạo phần tử nhanh.
function h(tag, attrs, ...kids) {
  const [name, ...cls] = tag.split('.');
  const el = document.createElement(name);
  if (cls.length) el.className = cls.join(' ');
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (v !== false && v != null) el.setAttribute(k, v === true ? '' : v);
  }
  for (const k of kids.flat()) if (k != null && k !== false) el.append(k.nodeType ? k : String(k));
  return el;
}
function show(...nodes) { app.replaceChildren(...nodes.flat().filter(n => n != null)); window.scrollTo(0, 0); }
function clock(sec) { sec = Math.max(0, sec | 0); return `${Math.floor(sec / 60)}:${String(sec % 60).padStart(2, '0')}`; }
function msg(err) { return err && err.error ? err.error : 'Có lỗi xảy ra, thử lại nhé.'; }

// Nút chạy một việc bất đồng bộ; lỗi hiện vào ô err.
function action(label, err, fn, cls) {
  const b = h('button' + (cls ? '.' + cls : ''), {
    onclick: async () => {
      b.disabled = true; err.textContent = '';
      try { await fn(); } catch (x) { if (x && x.needLogin && mode === 'parent') return parentLogin(); err.textContent = msg(x); }
      finally { b.disabled = false; }
    }
  }, label);
  return b;
}
function field(type, placeholder, cls) { return h('input' + (cls ? '.' + cls : ''), { type, placeholder }); }

function onEvent(m) {
  const banner = document.getElementById('banner');
  if (m.event === 'svc') { banner.hidden = false; banner.textContent = 'Không kết nối được dịch vụ của app. Đợi một chút hoặc khởi động lại máy.'; }
  if (m.event === 'state') { banner.hidden = true; state = m.data; onState(); }
  if (m.event === 'relock' && mode === 'lock') home();
  if (m.event === 'powerFail') alert('Không tắt được máy. Con nhờ bố mẹ giúp nhé.');
}

function onState() {
  document.getElementById('who').textContent = state.name ? `${state.name} · còn ${clock(state.remainingSec)}` : '';
  if (mode !== 'lock' || view !== 'home') return;
  // Chỉ vẽ lại khi trạng thái đổi, để không xoá ô mật khẩu đang gõ.
  if (homeKeyOf(state) !== homeKey) home();
  else app.querySelector('.big').textContent = clock(state.remainingSec);
}

// ---------------- màn hình khoá ----------------
let view = '', homeKey = '', draftTimer = 0, holdTimer = 0;
const homeKeyOf = s => JSON.stringify([s.name, s.hold, s.paused, s.remainingSec > 0, !!s.quiz, s.last, s.lesson]);

function hold(on) {
  clearInterval(holdTimer);
  local('hold', { on });
  // Cửa sổ chỉ giữ 30 giây sau tin cuối, nên nhắc lại khi kết quả còn hiện.
  if (on) holdTimer = setInterval(() => local('hold', { on: true }), 10000);
}

function home() {
  view = 'home';
  clearInterval(draftTimer);
  const s = state || {};
  homeKey = homeKeyOf(s);
  const err = h('div.error');
  const body = [];
  if (s.hold) body.push(h('p', {}, 'Bố mẹ đã khoá máy. Con nhờ bố mẹ mở khoá nhé.'));
  else if (s.paused && s.remainingSec > 0) body.push(h('p', {}, 'Con đang tạm dừng giờ chơi.'),
    action('Chơi tiếp', err, async () => { await call('play'); }));
  else body.push(h('p', {}, s.quiz ? 'Con đang làm dở bài, làm tiếp nhé!' : 'Làm bài xong là được chơi!'),
    action(s.quiz ? 'Làm tiếp' : 'Làm bài', err, startQuiz));
  show(
    h('div.card', {},
      h('h2', {}, s.name ? `Chào ${s.name}!` : 'Chào con!'),
      h('div.big', {}, clock(s.remainingSec || 0)),
      h('div.muted', {}, 'thời gian chơi còn lại'),
      s.lessonTitle ? h('p.muted', {}, `Bài ${s.lesson}: ${s.lessonTitle}`) : null,
      s.last ? h('p.muted', {}, `Lần trước: ${s.last.maxPoints && s.last.maxPoints !== s.last.total ? s.last.points + '/' + s.last.maxPoints + ' điểm' : s.last.score + '/' + s.last.total + ' câu'} – ${s.last.passed ? 'đạt' : 'chưa đạt'}`) : null,
      h('div.row', {}, ...body), err),
    parentUnlockCard(),
    powerCard());
}

function parentUnlockCard() {
  const err = h('div.error'), pw = field('password', 'Mật khẩu bố mẹ'), min = field('number', 'Số phút', 'num');
  min.value = 30;
  return h('div.card', {}, h('h3', {}, 'Bố mẹ mở khoá'),
    h('div.row', {}, pw, min, action('Mở khoá', err, async () => {
      const token = (await call('parentLogin', { password: pw.value })).name;
      try { await call('unlockNow', { token, minutes: +min.value || 30 }); }
      finally { await call('parentLogout', { token }); }
      pw.value = '';
    })), err);
}

function powerCard() {
  return h('div.row', {},
    h('button.light', { onclick: () => confirm('Tắt máy?') && local('power', { restart: false }) }, 'Tắt máy'),
    h('button.light', { onclick: () => confirm('Khởi động lại máy?') && local('power', { restart: true }) }, 'Khởi động lại'));
}

async function startQuiz() {
  const d = await call('startQuiz');
  if (d.test) paper(d.paper, d.draft || {}); else question(d.question, d.answered);
}

// answered: bài làm dở mở lại khi câu này đã chấm, chỉ còn bấm Tiếp.
function question(q, answered) {
  view = 'quiz';
  const err = h('div.error');
  let input;
  if (q.kind === 'choice') {
    input = h('div', {}, q.choices.map((c, i) => h('label.choice', {}, h('input', { type: 'radio', name: 'c', value: i }), ` ${'ABCDE'[i]}. ${c}`)));
  } else input = h('div.row', {}, h('input.num', { type: 'text', id: 'ans', autocomplete: 'off' }), q.unit || '');
  const value = () => q.kind === 'choice' ? (app.querySelector('input[name=c]:checked') || {}).value : app.querySelector('#ans').value.trim();
  const feedback = h('div');
  const send = action('Trả lời', err, async () => {
    const v = value();
    if (v == null || v === '') throw { error: 'Con chọn hoặc ghi đáp án trước đã.' };
    const a = await call('answer', { id: q.id, value: String(v) });
    send.remove();
    feedback.append(
      h('p.' + (a.correct ? 'ok' : 'error'), {}, a.correct ? 'Đúng rồi!' : `Chưa đúng. Đáp án: ${a.correctText}`),
      h('div', {}, a.explain ? h('p', {}, a.explain) : null, a.solution.length ? h('ul.steps', {}, a.solution.map(s => h('li', {}, s))) : null),
      h('div.row', {}, action('Tiếp', err, next)));
  });
  if (answered) feedback.append(h('div.row', {}, action('Tiếp', err, next)));
  show(h('div.card', {}, h('div.muted', {}, `Câu ${q.index + 1}/${q.total}`), h('div.q', {}, q.text),
    answered ? null : input, answered ? null : h('div.row', {}, send), feedback, err));
}

async function next() {
  hold(true);
  const d = await call('next');
  if (!d.done) { hold(false); return question(d.question); }
  result(d.passed, `Con làm đúng ${d.score}/${d.total} câu.`, d.unlockMinutes);
}

function paper(p, draft) {
  view = 'quiz';
  const err = h('div.error');
  const read = () => {
    const answers = {};
    for (const box of app.querySelectorAll('[data-id]')) {
      const id = box.dataset.id, kind = box.dataset.kind;
      if (kind === 'choice') { const c = box.querySelector('input:checked'); answers[id] = { value: c ? c.value : '' }; }
      else answers[id] = {
        value: box.querySelector('.val').value,
        lines: [...box.querySelectorAll('.line')].map(l => ({ text: l.children[0].value, calc: l.children[1].value })),
      };
    }
    return answers;
  };
  const line = (l) => h('div.row.line', {}, h('input', { type: 'text', placeholder: 'Lời giải', value: l.text || '' }),
    h('input.calc', { type: 'text', placeholder: 'Phép tính', value: l.calc || '' }));
  const item = (it) => {
    const d = draft[it.id] || {};
    let body;
    if (it.kind === 'choice') body = it.choices.map((c, i) => h('label.choice', {},
      h('input', { type: 'radio', name: it.id, value: i, checked: d.value === String(i) }), ` ${'ABCDE'[i]}. ${c}`));
    else if (it.kind === 'word') {
      const lines = h('div', {}, (d.lines && d.lines.length ? d.lines : [{}, {}, {}]).map(line));
      body = [lines, h('div.row', {}, h('button.light', { onclick: () => lines.childElementCount < 6 && lines.append(line({})) }, 'Thêm dòng')),
        h('div.row', {}, 'Đáp số:', h('input.num.val', { type: 'text', value: d.value || '' }), it.unit)];
    } else body = h('div.row', {}, h('input.num.val', { type: 'text', value: d.value || '' }), it.unit);
    return h('div', { 'data-id': it.id, 'data-kind': it.kind }, h('p', {}, h('b', {}, it.letter + ' '), it.text), body);
  };
  let last;
  show(h('div.muted', {}, `Bài kiểm tra – thang ${p.max} điểm. Bài được lưu tự động.`),
    p.sections.map(s => h('div.card', {}, h('h3', {}, `${s.title} (${s.points} điểm)`), h('p.muted', {}, s.note), s.items.map(item))),
    h('div.row', {}, action('Nộp bài', err, async () => {
      if (!confirm('Con nộp bài nhé?')) return;
      clearInterval(draftTimer);
      hold(true);
      const r = await call('submit', { answers: read() });
      marks(p, r);
    })), err);
  last = JSON.stringify(read());
  clearInterval(draftTimer);
  draftTimer = setInterval(() => {
    const now = JSON.stringify(read());
    if (now !== last) { last = now; call('saveDraft', { answers: read() }).catch(() => { }); }
  }, 5000);
}

function marks(p, r) {
  const byId = Object.fromEntries(r.items.map(i => [i.id, i]));
  result(r.passed, `Con được ${r.points}/${r.maxPoints} điểm.`, r.unlockMinutes,
    p.sections.map(s => h('div.card', {}, h('h3', {}, s.title), s.items.map(it => {
      const m = byId[it.id];
      return h('div', {}, h('p', {}, h('span.mark', {}, `${m.earned}/${m.max}`), h('b', {}, it.letter + ' '), it.text),
        h('p.' + (m.full ? 'ok' : 'error'), {}, m.full ? 'Đúng' : `Đáp án: ${m.correctText}`),
        m.note ? h('p.muted', {}, m.note) : null,
        !m.full && m.explain ? h('p.muted', {}, m.explain) : null,
        !m.full && m.solution.length ? h('ul.steps', {}, m.solution.map(x => h('li', {}, x))) : null);
    }))));
}

function result(passed, text, minutes, extra) {
  view = 'result';
  const err = h('div.error');
  if (!passed) hold(false);
  show(h('div.card', {}, h('h2', {}, passed ? 'Con giỏi lắm!' : 'Chưa đạt rồi, cố lên con!'), h('p', {}, text),
    passed ? h('p.ok', {}, `Con được chơi ${minutes} phút.`) : null,
    h('div.row', {}, passed
      ? action('Chơi', err, async () => { hold(false); await call('play'); home(); })
      : action('Làm lại', err, startQuiz)), err), extra);
}

// ---------------- bố mẹ ----------------
let token = '';

function parentLogin() {
  token = '';
  const err = h('div.error'), pw = field('password', 'Mật khẩu bố mẹ');
  show(h('div.card', {}, h('h2', {}, 'Bố mẹ đăng nhập'), h('div.row', {}, pw,
    action('Đăng nhập', err, async () => { token = (await call('parentLogin', { password: pw.value })).name; await parent(); })), err),
    h('div.row', {}, h('button.light', { onclick: () => local('close') }, 'Đóng')));
}

async function parent() {
  const s = await call('getSettings', { token });
  const err = h('div.error');
  const users = s.users.map(u => {
    const min = h('input.num', { type: 'number', value: 30, min: 1, max: 240 });
    const status = u.hold ? 'bố mẹ khoá' : u.paused ? 'tạm dừng' : u.locked ? 'đang khoá' : 'được chơi';
    return h('tr', {}, h('td', {}, h('b', {}, u.profile.name || u.user), h('div.muted', {}, `${u.user} · lớp ${u.grade}`)),
      h('td', {}, clock(u.remainingSec), h('div.muted', {}, status)),
      h('td', {}, h('div.row', {}, min, 'phút', action('Mở khoá', err, async () => { await call('unlockNow', { token, minutes: +min.value || 30, user: u.user }); await parent(); }),
        action('Khoá ngay', err, async () => { await call('lockNow', { token, user: u.user }); await parent(); }, 'danger'))));
  });
  const pairErr = h('div.error'), email = field('email', 'Email tài khoản'), accPw = field('password', 'Mật khẩu tài khoản');
  const pwErr = h('div.error'), newPw = field('password', 'Mật khẩu mới');
  const upErr = h('div.error'), upInfo = h('span.muted');
  const unErr = h('div.error'), unPw = field('password', 'Mật khẩu bố mẹ');
  show(
    h('div.card', {}, h('h2', {}, 'Các con'),
      users.length ? h('table', {}, users) : h('p.muted', {}, 'Chưa có tài khoản nào dùng máy.'),
      h('div.row', {}, action('Làm mới', err, async () => { await call('refresh'); await parent(); }, 'light')), err),
    h('div.card', {}, h('h3', {}, 'Tài khoản đám mây'),
      h('p.muted', {}, s.paired ? `Đã ghép máy. ${s.licensed ? 'Bản quyền còn hạn' + (s.licenseUntil ? ' tới ' + s.licenseUntil.slice(0, 10) : '') : 'Chưa có bản quyền'}.` : 'Máy chưa ghép với tài khoản.'),
      h('div.row', {}, email, accPw, action('Ghép máy', pairErr, async () => { await call('pairLogin', { email: email.value, password: accPw.value }); await parent(); })), pairErr),
    h('div.card', {}, h('h3', {}, 'Đổi mật khẩu bố mẹ'),
      h('div.row', {}, newPw, action('Đổi', pwErr, async () => { await call('changePassword', { token, newPassword: newPw.value }); newPw.value = ''; pwErr.replaceChildren(h('span.ok', {}, 'Đã đổi mật khẩu.')); })), pwErr),
    h('div.card', {}, h('h3', {}, 'Cập nhật'), h('p.muted', {}, `Phiên bản ${s.version}`),
      h('div.row', {}, action('Kiểm tra', upErr, async () => {
        const u = await call('checkUpdate', { token });
        upInfo.textContent = u.available ? `Có bản mới ${u.latest}.` : 'Máy đã có bản mới nhất.';
      }, 'light'), action('Cập nhật ngay', upErr, async () => { await call('applyUpdate', { token }); upInfo.textContent = 'Đang cập nhật, app sẽ tự chạy lại.'; }), upInfo), upErr),
    h('div.card', {}, h('h3', {}, 'Gỡ cài đặt'),
      h('div.row', {}, unPw, action('Gỡ cài đặt', unErr, async () => {
        if (!confirm('Gỡ app khỏi máy?')) return;
        await call('uninstall', { token, password: unPw.value });
        unErr.replaceChildren(h('span.ok', {}, 'Đang gỡ cài đặt…'));
      }, 'danger')), unErr),
    h('div.row', {}, action('Đăng xuất', err, async () => { await call('parentLogout', { token }); parentLogin(); }, 'light'),
      h('button.light', { onclick: () => local('close') }, 'Đóng')));
}

// ---------------- cài đặt ----------------
function setupPair() {
  const err = h('div.error'), email = field('email', 'Email tài khoản'), pw = field('password', 'Mật khẩu tài khoản');
  show(h('div.card', {}, h('h2', {}, 'Bước 1: Ghép máy với tài khoản của bố mẹ'), h('div.row', {}, email, pw,
    action('Tiếp', err, async () => { await call('pairLogin', { email: email.value, password: pw.value }); setupPassword(); })), err));
}

function setupPassword() {
  const err = h('div.error'), pw = field('password', 'Mật khẩu bố mẹ'), again = field('password', 'Nhập lại');
  show(h('div.card', {}, h('h2', {}, 'Bước 2: Đặt mật khẩu bố mẹ'),
    h('p.muted', {}, 'Mật khẩu này dùng để mở khoá, đổi cài đặt và gỡ app. Con không được biết.'),
    h('div.row', {}, pw, again, action('Cài đặt', err, async () => {
      if (!pw.value) throw { error: 'Nhập mật khẩu bố mẹ.' };
      if (pw.value !== again.value) throw { error: 'Hai lần nhập mật khẩu chưa giống nhau.' };
      err.replaceChildren(h('span.muted', {}, 'Đang cài đặt…'));
      await call('install', { password: pw.value });
      show(h('div.card', {}, h('h2', {}, 'Đã cài xong!'), h('p', {}, 'Từ lần đăng nhập tới, máy sẽ khoá cho tới khi con làm bài xong.'),
        h('div.row', {}, h('button', { onclick: () => local('close') }, 'Đóng'))));
    })), err));
}

if (mode === 'parent') parentLogin();
else if (mode === 'setup') setupPair();
else home();
