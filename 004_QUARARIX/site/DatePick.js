// Date fields (DatePick): the text is a date in the given format (YYMMDD).
function QxDateOk(v, fmt) {
	if (v.length == 0) return true;
	if (!/^[0-9]{6}$/.test(v)) return false;
	var m = parseInt(v.substring(2, 4), 10), d = parseInt(v.substring(4, 6), 10);
	return m >= 1 && m <= 12 && d >= 1 && d <= 31;
}

function DateCheck(id, fmt) {
	var e = document.getElementById(id);
	if (e && !QxDateOk(e.value, fmt)) { alert("Date as " + fmt); return false; }
	return true;
}

// field: "Form1.<edit id>"; asks for the date, today's date offered.
function show_office_calendar(field, x, y, fmt) {
	var e = document.getElementById(field.substring(field.indexOf(".") + 1)), t = new Date(), v;
	v = String(t.getFullYear()).substring(2) + ("0" + (t.getMonth() + 1)).slice(-2) + ("0" + t.getDate()).slice(-2);
	v = prompt("Date (" + fmt + ")", e.value.length > 0 ? e.value : v);
	if (v != null && QxDateOk(v, fmt)) e.value = v;
}
