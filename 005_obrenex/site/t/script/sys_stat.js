// The status page: showSys_STAT(status, par, root, erret, timeout) is written by the parser at </body>.
// status is "<pageinerror 0|1><code>;<template>"; the texts come from uj_ln_<lang>.js (ln_stat).
function showSys_STAT(status, par, root, erret, timeout) {
  var code = status.substring(1, status.indexOf(";") < 0 ? status.length : status.indexOf(";"));
  var page = status.indexOf(";") < 0 ? "" : status.substring(status.indexOf(";") + 1);
  var text = (typeof ln_stat != "undefined" && ln_stat[code]) ? ln_stat[code] : ln_stat_other;
  text = text.replace("%t", timeout);
  var p = document.getElementById("stat");
  p.setAttribute("data-code", code);
  p.appendChild(document.createTextNode(code + ": " + text + (erret ? " " + erret : "")));
  var a = document.createElement("a");
  a.href = "../udn_fenvodex.aspx?fenmero.PAGE=h_ix1.htm" + (par ? "&p=" + par : "");
  a.appendChild(document.createTextNode(ln_start));
  document.body.appendChild(a);
  document.title = code + " " + page;
}
