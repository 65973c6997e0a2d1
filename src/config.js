// Melbera Companion settings. The program reads the object below as JSON.
// siteUrl: the site with the account page (https, or plain http on this machine).
// supabaseUrl and publicKey: the Supabase project and its public key for the Pro check; empty means Base only.
window.MELBERA_CONFIG = {
  "siteUrl": "http://localhost:8080/",
  "supabaseUrl": "",
  "publicKey": ""
};
