// Phones use the same client functions as the PC pages.
document.write("<script src='JScript1.js'><\/script>");
