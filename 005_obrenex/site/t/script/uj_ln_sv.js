var ln_start = "Till start";
var ln_stat_other = "Ett fel har uppstått";
var ln_stat = {
  "801": "Fel namn eller lösenord",
  "802": "Du är inte inloggad, eller sessionen har gått ut (%t min)",
  "901": "Servern svarade med ett fel",
  "902": "Servern svarade inte i tid",
  "903": "Servern kan inte nås",
  "904": "Sidan kunde inte visas",
  "905": "För många användare just nu",
  "909": "Ett fel har uppstått"
};
