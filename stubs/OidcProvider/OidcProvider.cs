// Stand-in for the OpenID Connect provider (the sign-in service): one client, one user, signed in at
// once by the authorize endpoint, and unsigned identity tokens. It answers what the library asks, no more.
// Usage: OidcProvider.exe <port> <clientId> <clientSecret> <userName>
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace OidcProvider
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var authority = $"http://127.0.0.1:{args[0]}";
            string clientId = args[1], clientSecret = args[2], userName = args[3];
            var codes = new Dictionary<string, (string ClientId, string RedirectUri, string Nonce, string Challenge)>();
            var http = new HttpListener();
            http.Prefixes.Add(authority + "/");
            http.Start();
            while (true)
            {
                var context = http.GetContext();
                var response = context.Response;
                var query = context.Request.QueryString;
                var status = 200;
                string body;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/.well-known/openid-configuration":
                        body = $"{{\"issuer\":\"{authority}\",\"authorization_endpoint\":\"{authority}/authorize\",\"token_endpoint\":\"{authority}/token\",\"jwks_uri\":\"{authority}/jwks\"}}";
                        break;
                    case "/jwks":
                        body = "{\"keys\":[]}";
                        break;
                    case "/authorize":
                        // Any redirect_uri is accepted and stored, whereas an OpenID Connect
                        // provider redirects only to addresses registered for the client.
                        var redirect = query["redirect_uri"] + "?state=" + Uri.EscapeDataString(query["state"] ?? "");
                        if (query["client_id"] == clientId)
                        {
                            var code = RandomText();
                            codes[code] = (clientId, query["redirect_uri"], query["nonce"], query["code_challenge"]);
                            redirect += "&code=" + code;
                        }
                        else
                        {
                            redirect += "&error=unauthorized_client";
                        }
                        response.Redirect(redirect);
                        response.Close();
                        continue;
                    case "/token":
                        string form;
                        using (var reader = new System.IO.StreamReader(context.Request.InputStream))
                        {
                            form = reader.ReadToEnd();
                        }
                        var fields = HttpUtility.ParseQueryString(form);
                        var redeemed = fields["code"] ?? "";
                        var issued = codes.TryGetValue(redeemed, out var grant)
                            && grant.ClientId == fields["client_id"] && grant.RedirectUri == fields["redirect_uri"] ? grant : default;
                        codes.Remove(redeemed);
                        status = 400;
                        if (issued.ClientId == null) body = "{\"error\":\"invalid_grant\"}";
                        else if (fields["client_secret"] != clientSecret) body = "{\"error\":\"invalid_client\"}";
                        else if (Base64Url(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(fields["code_verifier"] ?? ""))) != issued.Challenge) body = "{\"error\":\"invalid_grant\"}";
                        else
                        {
                            status = 200;
                            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            var claims = $"{{\"iss\":\"{authority}\",\"aud\":\"{clientId}\",\"sub\":\"{userName}\",\"name\":\"{userName}\",\"nonce\":\"{issued.Nonce}\",\"iat\":{now},\"exp\":{now + 3600}}}";
                            var idToken = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims)) + ".";
                            body = $"{{\"access_token\":\"{RandomText()}\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"id_token\":\"{idToken}\"}}";
                        }
                        break;
                    default:
                        status = 404;
                        body = "{}";
                        break;
                }
                var buffer = Encoding.UTF8.GetBytes(body);
                response.StatusCode = status;
                response.ContentType = "application/json";
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
        }

        private static string RandomText()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
