var ln_start = "To the start page";
var ln_stat_other = "An error occurred";
var ln_stat = {
  "801": "Wrong name or password",
  "802": "You are not logged in, or the session has timed out (%t min)",
  "901": "The server answered with an error",
  "902": "The server did not answer in time",
  "903": "The server cannot be reached",
  "904": "The page could not be shown",
  "905": "Too many users right now",
  "909": "An error occurred"
};
