// Transport encoding of the login fields, the inverse of the page's decryptLogin:
// each character moves up by n - n % (i+1) (n = length, i = position), sent as &#NNN;.
var keepChars = [196, 197, 198, 214, 216, 220, 228, 229, 230, 246, 248, 252];
function encodeLoginValue(s) {
  var n = s.length, out = "";
  for (var i = 0; i < n; i++) {
    var o = s.charCodeAt(i), t = o;
    if (keepChars.indexOf(o) < 0) {
      t = o + n - n % (i + 1);
      if (keepChars.indexOf(t) >= 0 || t > 999) t -= 95;
    }
    out += "&#" + ("00" + t).slice(-3) + ";";
  }
  return out;
}
function encodeLogin(f) {
  f.login_NAME.value = encodeLoginValue(f.login_NAME.value);
  f.login_PASSWORD.value = encodeLoginValue(f.login_PASSWORD.value);
  return true;
}
