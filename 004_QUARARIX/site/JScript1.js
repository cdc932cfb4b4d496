// Client side of quararix.aspx: the hidden fields the server fills are acted on here.
function QxField(id) { return document.getElementById(id); }

function QxSubmit() { document.forms[0].submit(); }

// Window of a frame target (L, T, R, B, M, P) or null.
function QxTarget(loc) {
	if (loc == "P") return window.opener;
	try { if (top.frames[loc]) return top.frames[loc]; } catch (e) { }
	return loc == "M" ? window : null;
}

// Sets the size the engine gave frame L, T, R or B in the entry page's frameset (pc.htm).
function QxSize(loc, size) {
	var k = (loc == "L" || loc == "R") ? "cols" : "rows", fs = top.document.getElementById("Qx" + k), a;
	if (!fs || "LTRB".indexOf(loc) < 0) return;
	a = fs[k].split(",");
	a[(loc == "L" || loc == "T") ? 0 : 2] = size;
	fs[k] = a.join(",");
}

// Called by the body's onload with the session timeout (seconds) and the device type.
function InitialCheck(timeout, type) {
	var f, s, i, p, w, loading = {};
	Resize();
	f = QxField("Alert");
	if (f && f.value.length > 0) {
		s = f.value.substring(1);
		if (f.value.charAt(0) == "?") f.value = confirm(s) ? "1" : "0";
		else { alert(s); f.value = "1"; }
		QxSubmit();
		return;
	}
	f = QxField("Frames");
	if (f && f.value.length > 0) {
		s = f.value.split("|");
		for (i = 0; i < s.length; i++) {
			p = s[i].split(",");
			w = QxTarget(p[0]);
			QxSize(p[0], p[1]);
			if (w && p.length > 2 && p[2].length > 0) { w.location.href = p.slice(2).join(","); loading[p[0]] = 1; }
		}
	}
	// a frame command for a frame that was loading waits in the entry page (top) for the frame's page
	s = top["QxCmd" + self.name];
	if (s && self != top) { top["QxCmd" + self.name] = ""; QxField("CmdArgs").value = "F" + s; QxSubmit(); return; }
	f = QxField("Cmd");
	if (f && f.value.length > 0) {
		s = f.value.split("|");
		f.value = "";
		for (i = 0; i < s.length; i++) {
			if (s[i] == "QUIT") { top.location.href = "default.aspx"; return; }
			p = s[i].indexOf(",");
			w = QxTarget(s[i].substring(0, p));
			if (loading[s[i].substring(0, p)]) top["QxCmd" + s[i].substring(0, p)] = s[i].substring(p + 1);
			else if (w && w.document.getElementById("CmdArgs")) {
				w.document.getElementById("CmdArgs").value = "F" + s[i].substring(p + 1);
				w.document.forms[0].submit();
				if (w == window) return;
			}
		}
	}
	f = QxField("NewDialog");
	if (f && f.value.length > 0) {
		s = f.value;
		f.value = "";
		window.open("quararix.aspx?dlg=new", "_blank", s);
	}
	f = QxField("Timer");
	if (f && f.value.indexOf("S,") == 0) {
		setTimeout(function () { QxField("TimerElapsed").value = "1"; QxSubmit(); }, parseInt(f.value.substring(2)));
	}
	f = QxField("CtrlFocus");
	if (f && f.value.length > 0 && QxField(f.value)) {
		try { QxField(f.value).focus(); } catch (e) { }
	}
}

// Keeps the window size the server hands to the engine (parameter SIZE).
function Resize() {
	var f = QxField("size");
	if (f) f.value = (window.innerWidth || document.body.clientWidth) + "," + (window.innerHeight || document.body.clientHeight);
}

// A grid row was clicked: remember "ctrl=row" in List (row counts from 1), mark the row, post if asked.
function SetSel(row, bPost, ctrl, sel, hidden) {
	var f = QxField("List"), a = f.value.length > 0 ? f.value.split(",") : [], i, r;
	for (i = a.length - 1; i >= 0; i--) if (a[i].split("=")[0] == ctrl) a.splice(i, 1);
	a.push(ctrl + "=" + sel);
	f.value = a.join(",");
	for (r = row.parentNode.firstChild; r; r = r.nextSibling)
		if (r.style) { r.style.backgroundColor = ""; r.style.color = ""; }
	row.style.backgroundColor = "#000080";
	row.style.color = "#ffffff";
	if (bPost) QxSubmit();
}

// onkeyup of numeric edits: keeps digits only.
function OnlyNumeric(edit) {
	var v = edit.value.replace(/[^0-9]/g, "");
	if (v != edit.value) edit.value = v;
	return true;
}
