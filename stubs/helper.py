# Stand-in for the local helper of 无限画布 (WelveBex): own code, written from the calls the desktop
# client makes (src/Core.cs `Api`). Doubao itself (account browser windows, QR sign-in,
# video/image generation) is not rebuilt; accounts sign in on the next status check and jobs step
# queued → running → succeeded, the "video" being stubs/placeholder.mp4. Python 3.11 stdlib only.
# Start: python3 stubs/helper.py [--port N] [--data DIR] [--code CODE] [--settings FILE]
import argparse, base64, binascii, hashlib, hmac, json, os, re, secrets, shutil, threading, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DEFAULTS = {"port": 3219, "dataDir": "", "registrationCode": "WELVEBEX-LOCAL", "stepSeconds": 4}
EXT = {"image/png": "png", "image/jpeg": "jpg", "image/webp": "webp", "image/gif": "gif", "image/bmp": "bmp",
       "video/mp4": "mp4", "video/quicktime": "mov", "video/webm": "webm", "video/mpeg": "mpeg", "video/3gpp": "3gp"}
CTYPE = {v: k for k, v in EXT.items()}
MODELS, IMAGE_MODELS = ["网页当前模型", "Seedance 1.0 Pro", "Seedance 1.0 Lite"], ["网页当前模型", "Seedream 4.0"]
LOCK, CFG = threading.RLock(), {}  # CFG: data, code, step, port

class Err(Exception):
    def __init__(s, status, msg): super().__init__(msg); s.status, s.msg = status, msg

def need(ok, status, msg):
    if not ok: raise Err(status, msg)
    return ok

now = lambda: int(time.time() * 1000)
uid = lambda: str(uuid.uuid4())
path = lambda *p: os.path.join(CFG["data"], *p)

def load(p, default):
    try:
        with open(p, encoding="utf-8") as f: return json.load(f)
    except FileNotFoundError: return default

def save(p, v):
    os.makedirs(os.path.dirname(p), exist_ok=True)
    with open(p + ".tmp", "w", encoding="utf-8") as f: json.dump(v, f, ensure_ascii=False, indent=1)
    os.replace(p + ".tmp", p)

def load_state(i):
    st = load(path("users", i, "state.json"), {})
    for k, v in (("canvases", {}), ("activeCanvasId", ""), ("activeAccountId", ""), ("materials", {}), ("accounts", []), ("jobs", []), ("seq", {})):
        st.setdefault(k, v)
    st["materials"].setdefault("refs", [])
    return st

def new_board(name): return {"id": uid(), "name": name, "nodes": [], "edges": [], "view": {"x": 50, "y": 50, "z": 0.7}, "updatedAt": now()}
def pw_hash(pw, salt): return hashlib.pbkdf2_hmac("sha256", pw.encode(), bytes.fromhex(salt), 200_000).hex()

def find(items, i, msg):
    return need(next((x for x in items if x.get("id") == i), None), 404, msg)
job = lambda st, b: find(st["jobs"], b.get("id"), "任务不存在")
acct = lambda st, b: find(st["accounts"], b.get("id"), "豆包账号不存在")
def board(st, cid): return need(st["canvases"].get(str(cid or "")), 404, "画布不存在")

def step(j):  # one step of the stand-in generation
    if j["status"] == "queued": j.update(status="running", submitted=True, stageMessage="正在生成")
    elif j["status"] == "running":
        j.update(status="succeeded", stageMessage="已完成")
        if j.get("kind") != "image": j["videoUrl"] = f"/videos/{j['id']}.mp4"
    else: return j
    j["updatedAt"] = now(); return j

def set_status(j, status, msg, **kw): j.update(status=status, stageMessage=msg, updatedAt=now(), **kw); return j

# ---- /auth ----
def session(u):
    tok = secrets.token_urlsafe(32); toks = load(path("tokens.json"), {}); toks[tok] = u["id"]; save(path("tokens.json"), toks)
    return {"token": tok, "user": {"id": u["id"], "username": u["username"]}}

def register(b, tok):
    need(str(b.get("registrationCode") or "").strip() == CFG["code"], 403, "注册码不正确")
    name, pw = str(b.get("username") or "").strip(), str(b.get("password") or "")
    need(len(name) >= 3, 400, "账号至少需要 3 个字符"); need(len(pw) >= 8, 400, "密码至少需要 8 个字符")
    users = load(path("users.json"), [])
    need(all(u["username"] != name for u in users), 409, "账号已存在")
    salt = secrets.token_hex(16); u = {"id": uid(), "username": name, "salt": salt, "hash": pw_hash(pw, salt), "createdAt": now()}
    save(path("users.json"), users + [u])
    bd = new_board("我的画布"); st = load_state(u["id"]); st.update(canvases={bd["id"]: bd}, activeCanvasId=bd["id"])
    save(path("users", u["id"], "state.json"), st)
    return session(u)

def login(b, tok):
    name, pw = str(b.get("username") or "").strip(), str(b.get("password") or "")
    u = next((u for u in load(path("users.json"), []) if u["username"] == name), None)
    need(u and hmac.compare_digest(u["hash"], pw_hash(pw, u["salt"])), 401, "账号或密码错误")
    return session(u)

def logout(b, tok):
    toks = load(path("tokens.json"), {})
    if toks.pop(tok, None): save(path("tokens.json"), toks)
    return {"ok": True}

# ---- /api (b = body, st = user state, u = user, q = query) ----
def get_state(b, st, u, q):
    due = now() - CFG["step"] * 1000
    for j in st["jobs"]:
        if j["status"] in ("queued", "running") and j.get("updatedAt", 0) <= due: step(j)
    return {"pool": {"cyraroName": u["username"], "cyraroUserId": u["id"]},
            "projects": [{"id": k, "name": v.get("name", "")} for k, v in st["canvases"].items()],
            **{k: st[k] for k in ("canvases", "activeCanvasId", "activeAccountId", "materials", "accounts", "jobs")},
            "models": MODELS, "imageModels": IMAGE_MODELS}

def add_canvas(b, st, u, q):
    bd = new_board(f"画布 {len(st['canvases']) + 1}"); st["canvases"][bd["id"]] = bd; st["activeCanvasId"] = bd["id"]; return bd

def get_board(b, st, u, q): bd = board(st, q.get("canvasId")); st["activeCanvasId"] = bd["id"]; return bd

def put_board(b, st, u, q):
    bd, nb = board(st, b.get("canvasId")), b.get("board")
    need(isinstance(nb, dict), 400, "画布数据无效")
    bd.update({k: v for k, v in nb.items() if k != "id"}, updatedAt=now()); return bd

def rename(b, st, u, q):
    bd, name = board(st, b.get("canvasId")), str(b.get("name") or "").strip()
    need(name, 400, "画布名称不能为空"); bd.update(name=name, updatedAt=now()); return bd

def sync(b, st, u, q):
    bd = board(st, b.get("canvasId"))
    for j in st["jobs"]:
        if j.get("canvasId") == bd["id"]: step(j)
    return {"board": bd, "jobs": st["jobs"]}

def upload(b, st, u, q):
    m = need(re.match(r"data:([^;,]*)((?:;[^;,]*)*);base64,(.*)\Z", str(b.get("data") or ""), re.S), 400, "素材数据无效")
    mime = m[1].strip().lower(); ext = need(EXT.get(mime), 400, "不支持的素材格式")
    try: raw = base64.b64decode(re.sub(r"\s+", "", m[3]), validate=True)
    except (binascii.Error, ValueError): raise Err(400, "素材数据无效")
    need(raw, 400, "素材数据无效")
    aid = uid(); fn = f"{aid}.{ext}"; p = path("users", u["id"], "assets", "shared", fn)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    with open(p, "wb") as f: f.write(raw)
    refs, url, kind = st["materials"]["refs"], "/assets/shared/" + fn, mime.split("/")[0]
    mat = {"id": aid, "assetId": aid, "kind": kind, "url": url, **({"image": url} if kind == "image" else {}),
           "refName": str(b.get("name") or "").strip() or f"素材 {len(refs) + 1}", "category": "未分类", "canvasId": str(b.get("canvasId") or "")}
    refs.append(mat); return mat

def put_materials(b, st, u, q):
    ms = b.get("materials"); need(isinstance(ms, list), 400, "素材列表无效"); st["materials"]["refs"] = ms; return {"refs": ms}

def add_job(b, st, u, q):
    n = b.get("node") if isinstance(b.get("node"), dict) else {}
    a = find(st["accounts"], b.get("accountId"), "豆包账号不存在")
    need(str(n.get("prompt") or "").strip(), 400, "请填写提示词")
    t = now(); j = {"id": uid(), "nodeId": n.get("id", ""), "canvasId": b.get("canvasId", ""), "accountId": a["id"], "kind": n.get("kind") or "video",
                    "prompt": n["prompt"], **{k: n[k] for k in ("model", "aspectRatio", "duration") if k in n},
                    "status": "queued", "stageMessage": "等待提交", "submitted": False, "videoUrl": "", "createdAt": t, "updatedAt": t}
    st["jobs"].append(j); return {"job": j, "jobs": st["jobs"]}

def cancel(b, st, u, q):
    j = job(st, b); need(j["status"] in ("queued", "running", "attention"), 400, "任务已结束，无法取消"); return set_status(j, "cancelled", "已取消")

def restore(b, st, u, q):
    j = job(st, b); need(j["status"] == "cancelled", 400, "只有已取消的任务可以恢复"); return set_status(j, "queued", "等待提交", submitted=False)

def resume(b, st, u, q):
    j = job(st, b); need(j["status"] not in ("succeeded", "failed"), 400, "任务已结束，无法继续")
    return set_status(j, "running", "正在生成", submitted=True, stage=b.get("stage", ""))

def resolve_video(b, st, u, q):
    j = job(st, b); need(j["status"] == "succeeded", 400, "视频尚未生成"); j["videoUrl"] = f"/videos/{j['id']}.mp4"; return j

def add_account(b, st, u, q):
    n = st["seq"]["account"] = st["seq"].get("account", 0) + 1
    a = {"id": uid(), "name": f"豆包账号 {n}", "title": f"豆包 {n}", "status": "closed", "webStatus": "closed",
         "hidden": True, "currentPage": False, "createdAt": now(), "number": n}
    st["accounts"].append(a); return {"account": a, "accounts": st["accounts"]}

def open_account(b, st, u, q):  # a signed-in account just shows its page again
    a = acct(st, b)
    if a["status"] != "logged_in": a.update(status="waiting_login", webStatus="waiting_login")
    a.update(hidden=False, currentPage=True); return a

def signed_in(a):  # the "QR scan" of the stand-in: waiting accounts sign in on their next check
    if a["status"] == "waiting_login": a.update(status="logged_in", webStatus="logged_in", cyraroName=f"豆包用户 {a.get('number', '')}".strip())
    return a

def web_status(b, st, u, q): a = signed_in(acct(st, b)); return {k: a[k] for k in ("status", "webStatus", "cyraroName") if k in a}
def refresh_pages(b, st, u, q): [signed_in(a) for a in st["accounts"]]; return {"accounts": st["accounts"]}

def browser_view(b, st, u, q):
    a, show = acct(st, b), b.get("show") in (True, 1, "true", "1"); a.update(hidden=not show, currentPage=show)
    if show and a["status"] == "closed": a.update(status="waiting_login", webStatus="waiting_login")  # a shown window opens on the login page
    return a

def select_account(b, st, u, q): st["activeAccountId"] = acct(st, b)["id"]; return {"ok": True, "id": st["activeAccountId"]}

def del_account(b, st, u, q):
    a = acct(st, b); st["accounts"].remove(a)
    if st["activeAccountId"] == a["id"]: st["activeAccountId"] = ""
    return {"accounts": st["accounts"]}

def desktop_exit(b, st, u, q): [a.update(hidden=True, currentPage=False) for a in st["accounts"]]; return {"ok": True}

def copy_file(b, st, u, q):
    src, dst = str(b.get("source") or ""), str(b.get("target") or "")
    need(src and os.path.isfile(src), 404, "源文件不存在"); need(dst, 400, "请填写目标路径")
    os.makedirs(os.path.dirname(os.path.abspath(dst)), exist_ok=True); shutil.copyfile(src, dst); return {"ok": True, "path": dst}

def app_update():
    d = path("updates"); fs = sorted(f for f in os.listdir(d) if not f.startswith(".") and os.path.isfile(os.path.join(d, f))) if os.path.isdir(d) else []
    if not fs: return {"available": False, "version": "62"}
    ver = lambda f: (re.search(r"\d+", f) or ["63"])[0]
    f = max(fs, key=lambda f: (int(ver(f)), f))
    with open(os.path.join(d, f), "rb") as fh: data = fh.read()
    return {"available": True, "version": ver(f), "asset": f, "url": f"http://127.0.0.1:{CFG['port']}/updates/{quote(f)}",
            "size": len(data), "sha256": hashlib.sha256(data).hexdigest(), "notes": "无限画布新版"}

AUTH = {"register": register, "login": login, "logout": logout}
API = {("GET", "state"): get_state, ("POST", "canvases"): add_canvas, ("GET", "board"): get_board, ("PUT", "board"): put_board,
       ("POST", "canvas-rename"): rename, ("POST", "sync"): sync, ("POST", "upload"): upload, ("PUT", "materials"): put_materials,
       ("POST", "jobs"): add_job, ("POST", "job"): lambda b, st, u, q: step(job(st, b)), ("POST", "cancel"): cancel,
       ("POST", "restore-job"): restore, ("POST", "resume"): resume, ("POST", "resolve-video"): resolve_video,
       ("POST", "accounts"): add_account, ("POST", "login"): open_account, ("POST", "web-status"): web_status,
       ("POST", "account-pages/refresh"): refresh_pages, ("POST", "browser-view"): browser_view, ("POST", "account-select"): select_account,
       ("DELETE", "account"): del_account, ("POST", "desktop-exit"): desktop_exit, ("POST", "copy_file"): copy_file}

def read_file(p, ctype, missing):
    need(os.path.isfile(p), 404, missing)
    with open(p, "rb") as f: return 200, f.read(), ctype

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    def log_message(s, *a): pass
    def do_GET(s):
        try:
            n = int(s.headers.get("Content-Length") or 0); raw = s.rfile.read(n) if n > 0 else b""
            with LOCK: status, body, ctype = s.route(raw)
        except Err as e: status, body, ctype = e.status, {"error": e.msg}, None
        except Exception as e: status, body, ctype = 500, {"error": f"本地助手内部错误：{e}"}, None
        if ctype is None: body, ctype = json.dumps(body, ensure_ascii=False).encode(), "application/json; charset=utf-8"
        s.send_response(status); s.send_header("Content-Type", ctype); s.send_header("Content-Length", str(len(body))); s.end_headers()
        s.wfile.write(body)
    do_POST = do_PUT = do_DELETE = do_GET

    def route(s, raw):
        url, m = urlsplit(s.path), s.command; p, q = url.path, {k: v[-1] for k, v in parse_qs(url.query).items()}
        tok = re.sub(r"^Bearer\s+", "", s.headers.get("Authorization") or "", flags=re.I).strip()
        if m == "GET" and p == "/api/app-update": return 200, app_update(), None
        if m == "GET" and p.startswith("/updates/"):
            f = unquote(p[9:]); need(f and os.path.basename(f) == f and not f.startswith("."), 404, "文件不存在")
            return read_file(path("updates", f), "application/octet-stream", "文件不存在")
        if m == "POST" and p.startswith("/auth/") and p[6:] in AUTH: return 200, AUTH[p[6:]](s.body(raw), tok), None
        need(p.startswith(("/api/", "/assets/", "/videos/")), 404, "接口不存在")
        uid_ = load(path("tokens.json"), {}).get(tok) if tok else None
        u = need(next((x for x in load(path("users.json"), []) if x["id"] == uid_), None), 401, "请先登录")
        st = load_state(u["id"])
        if m == "GET" and (a := re.fullmatch(r"/assets/shared/([a-f0-9-]+\.([a-z0-9]+))", p)):
            return read_file(path("users", u["id"], "assets", "shared", a[1]), CTYPE.get(a[2], "application/octet-stream"), "素材不存在")
        if m == "GET" and (v := re.fullmatch(r"/videos/([\w-]+)\.mp4", p)):
            need(any(j["id"] == v[1] and j["status"] == "succeeded" for j in st["jobs"]), 404, "视频不存在")
            return read_file(os.path.join(HERE, "placeholder.mp4"), "video/mp4", "视频不存在")
        f = need(API.get((m, p[5:])) if p.startswith("/api/") else None, 404, "接口不存在")
        before = json.dumps(st); res = f(s.body(raw), st, u, q)
        if json.dumps(st) != before: save(path("users", u["id"], "state.json"), st)
        return 200, res, None

    @staticmethod
    def body(raw):
        if not raw.strip(): return {}
        try: b = json.loads(raw.decode("utf-8-sig"))
        except ValueError: raise Err(400, "请求数据不是有效的 JSON")
        need(isinstance(b, dict), 400, "请求数据必须是 JSON 对象"); return b

def main():
    ap = argparse.ArgumentParser(description="Stand-in local helper for 无限画布 (WelveBex)")
    ap.add_argument("--port", type=int); ap.add_argument("--data"); ap.add_argument("--code"); ap.add_argument("--settings")
    a = ap.parse_args(); sp = a.settings or os.path.join(HERE, "settings.json")
    if a.settings and not os.path.isfile(sp): ap.error(f"settings file not found: {sp}")
    s = DEFAULTS | load(sp, {})
    data = a.data if a.data is not None else s["dataDir"]
    base = os.environ.get("LOCALAPPDATA") or os.path.expanduser("~/.local/share")
    CFG.update(data=os.path.abspath(os.path.expanduser(data)) if data else os.path.join(base, "WelveBex", "desktop-app"),
               code=a.code if a.code is not None else str(s["registrationCode"]), step=float(s["stepSeconds"]))
    os.makedirs(CFG["data"], exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", a.port if a.port is not None else int(s["port"])), Handler)
    CFG["port"] = srv.server_address[1]
    print(f"listening on http://127.0.0.1:{CFG['port']}", flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass

if __name__ == "__main__": main()
