using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using Microsoft.IdentityModel.Tokens;

namespace ACEOidcClient
{
    [Guid("3448c8e8-e7bf-4160-9e5b-d0aa0d0f5cff")]
    public interface IAceOpenIdConnectClient
    {
        /// <summary>
        /// Callers using this interface get a default of 1 port retry, so SignInAsync's own default
        /// of 3 applies only to direct async callers.
        /// </summary>
        SignInResult SignIn(string authority, string clientId, string codeChallenge, int timeout = 30000, int loopbackPort = 58900, int portIncrementationRetries = 1, int numberOfAuthenticationCodes = 1);
        ValidateCodeResult ValidateCode(string authority, string clientId, string clientSecret, string codeVerifier, string authenticationCode, string redirectUrl);
    }

    [Guid("2a1c3b6a-ccf6-4989-bd9c-d6795d62fc84")]
    public class AceOpenIdConnectClient : IAceOpenIdConnectClient
    {
        /// <summary>
        /// Fixed state used only by ValidateCodeAsync, placed in both the synthetic response and
        /// the AuthorizeState so the library's state check passes; LoginAsync uses a random state
        /// instead.
        /// </summary>
        private const string State = "state";

        public ValidateCodeResult ValidateCode(string authority, string clientId, string clientSecret, string codeVerifier, string authenticationCode, string redirectUrl)
        {
            try
            {
                // Blocks on the async exchange; any failure is rethrown with the messages of the
                // whole inner-exception chain joined, one per line, and the original kept as
                // InnerException.
                return ValidateCodeAsync(authority, clientId, clientSecret, codeVerifier, authenticationCode, redirectUrl).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Join(Environment.NewLine, ex.GetAllInnerExceptions().Select(x => x.Message).ToArray()),ex);
            }    
        }

        public SignInResult SignIn(string authority, string clientId, string codeChallenge, int timeout = 30000,
            int loopbackPort = 58900, int portIncrementationRetries = 1, int numberOfAuthenticationCodes = 1)
        {
            // Not wrapped here because SignInAsync already flattens its own non-port failures.
            return SignInAsync(authority, clientId, codeChallenge, timeout, loopbackPort,
                portIncrementationRetries, numberOfAuthenticationCodes).GetAwaiter().GetResult();
        }

        public async Task<ValidateCodeResult> ValidateCodeAsync(string authority, string clientId, string clientSecret, string codeVerifier, string authenticationCode, string redirectUrl)
        {
            // Process-wide setting: it changes the protocols for every ServicePointManager-based
            // connection in the process, not just this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            // Profile loading is turned off, and the policy does not require a signed identity
            // token.
            var options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = clientId,
                Scope = "openid",
                LoadProfile = false,
                Policy =
                {
                    RequireIdentityTokenSignature = false
                }
            };
            var oidcClient = new OidcClient(options);
            // Rebuilds the nonce the way LoginAsync built it: challenge =
            // base64url(SHA256(verifier)), then nonce = base64url(SHA256(challenge)). The identity
            // token's nonce matches only if SignIn was given the S256 challenge of this same
            // verifier.
            var nonce = GenerateNonce(GenerateCodeChallange(codeVerifier));
            // A query-style string that looks like the redirect response, so ProcessResponseAsync
            // can redeem a code that was captured earlier by the loopback listener.
            var url = $"code={authenticationCode}&state={State}";
            var authorizeState = new AuthorizeState
            {
                Nonce = nonce,
                RedirectUri = redirectUrl,
                CodeVerifier = codeVerifier,
                State = State
            };
            // The client secret goes to the token request as an extra parameter, alongside the
            // code verifier from authorizeState.
            var result = await oidcClient.ProcessResponseAsync(url, authorizeState, new Dictionary<string, string>
            {
                {"client_secret", clientSecret}
            });

            if (result == null)
            {
                throw new Exception("Unable to retreive token. Empty result from token endpoint.");
            }

            // A non-blank error from the library becomes an exception, which ValidateCode then
            // flattens.
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                throw new Exception(result.Error);
            }

            var accessToken = result.AccessToken;
            var identityToken = result.IdentityToken;
            // Claims stays null when the result has no User; otherwise each claim is copied into
            // the GUID-attributed Claim type.
            var claims = result.User?.Claims.Select(c => new Claim(c.Type, c.Value)).ToArray();
            return  new ValidateCodeResult(accessToken, identityToken, claims);
        }

        public async Task<SignInResult> SignInAsync(string authority, string clientId, string codeChallenge, int timeout = 30000, 
            int loopbackPort = 58900, int portIncrementationRetries = 3, int numberOfAuthenticationCodes = 1)
        {
            // Offset added to loopbackPort. For example, port 58900 with 3 retries tries 58900,
            // 58901, 58902 and 58903: four attempts at most.
            var retryAttempts = 0;
            do
            {
                try
                {
                    // HttpListener prefixes must end with a slash, and ValidateCode must later
                    // receive this exact string.
                    var redirectUrl = $"http://127.0.0.1:{loopbackPort+retryAttempts}/";
                    var cancellation = new CancellationTokenSource();
                    var loginTask = LoginAsync(authority, clientId, codeChallenge,redirectUrl, numberOfAuthenticationCodes, cancellation.Token);
                    // Races the login against a delay of timeout milliseconds; the whole browser
                    // round trip, including every repeated code, must finish within it.
                    var completedTask = await Task.WhenAny(loginTask, Task.Delay(timeout));
                    if (completedTask == loginTask)
                    {
                        return new SignInResult(await loginTask, redirectUrl);
                    }
                    // Cancelling triggers the registration in LoginAsync, which stops its listener
                    // so the pending GetContextAsync ends; loginTask itself is not awaited.
                    cancellation.Cancel();
                    // Not an HttpListenerException, so the general catch below wraps it instead of
                    // trying another port.
                    throw new TimeoutException($"Sign in operation failed. Timeout after {timeout}ms.");
                }
                catch (Exception ae) when (ae is HttpListenerException || (ae is AggregateException aggregate && aggregate.InnerExceptions.OfType<HttpListenerException>().Any()))
                {
                    // A listener failure, such as Start failing because the prefix is already
                    // taken, moves on to the next port until the retry budget is spent. For
                    // example, with 1 retry, a second failure reports the range 58900 to 58901.
                    if (retryAttempts >= portIncrementationRetries)
                    {
                        throw new Exception($"Unable to find an available port for loopback address, tried range {loopbackPort} to {loopbackPort+retryAttempts}", ae);
                    }
                    retryAttempts += 1;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Join(Environment.NewLine, ex.GetAllInnerExceptions().Select(x => x.Message).ToArray()), ex);
                }
            } while (retryAttempts <= portIncrementationRetries);

            return null;
        }

        /// <summary>
        /// Listens on redirectUrl, opens the authorize URL, and returns one entry per request
        /// received; an entry is null where the state did not match or no code came back.
        /// </summary>
        private async Task<string[]> LoginAsync(string authority, string clientId, string codeChallenge, 
            string redirectUrl, int numberOfAuthenticationCodes, CancellationToken cancellationToken)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            // Stops the listener when SignInAsync cancels on timeout, so the wait for the next
            // request ends.
            using (var http = new HttpListener())
            using (cancellationToken.Register(() => http.Stop()))
            {
                http.Prefixes.Add(redirectUrl);
                // Throws HttpListenerException when the prefix cannot be registered, which
                // SignInAsync treats as a busy port.
                http.Start();

                var oidcClient = new OidcClient(new OidcClientOptions
                {
                    Authority = authority,
                    ClientId = clientId,
                    Scope = "openid",
                    RedirectUri = redirectUrl
                });

                // Derived from the challenge so ValidateCodeAsync can recompute it from the
                // verifier alone.
                var nonce = GenerateNonce(codeChallenge);
                var state = GenerateState();
                var parameters = CreateAuthorizeParameters(clientId, state, nonce, codeChallenge, redirectUrl);
                // The explicit parameters, including the caller's challenge and this state and
                // nonce, are passed to build StartUrl.
                var authorizeState = await oidcClient.PrepareLoginAsync(parameters);
                System.Diagnostics.Process.Start(authorizeState.StartUrl);

                var authenticationCodes = new List<string>();
                do
                {
                    // Any request that reaches the prefix counts as one response, whatever its
                    // path.
                    var httpContext = await http.GetContextAsync();
                    var code = httpContext.Request.QueryString["code"];
                    var returnedState = httpContext.Request.QueryString["state"];
                    // Ordinal comparison; a missing or different state stores null instead of the
                    // code.
                    var authenticationCode = string.Equals(returnedState, state, StringComparison.Ordinal) ? code : null;
                    authenticationCodes.Add(authenticationCode);

                    if (authenticationCodes.Count() < numberOfAuthenticationCodes)
                    {
                        // Sends the browser back to the same authorize URL, with the same state
                        // and nonce, to obtain the next code.
                        httpContext.Response.Redirect(authorizeState.StartUrl);
                    }
                    else
                    {
                        // The success page is shown only if every collected code is non-blank; the
                        // codes are returned either way.
                        var successfulLogin = authenticationCodes.All(code => !string.IsNullOrWhiteSpace(code));
                        await SendLandingPageToClient(httpContext, successfulLogin);
                    }

                    httpContext.Response.Close();
                } while (authenticationCodes.Count() < numberOfAuthenticationCodes);

                http.Stop();

                return authenticationCodes.ToArray();
            }
        }

        /// <summary>
        /// PKCE S256 transform: base64url of the SHA-256 of the verifier's UTF-8 bytes.
        /// </summary>
        private static string GenerateCodeChallange(string codeVerifier)
        {
            return Base64UrlEncoder.Encode(
                SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(codeVerifier)));
        }

        private static string GenerateState()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // 32 random bytes give a 43-character base64url string, since the encoder drops
            // padding.
            return Base64UrlEncoder.Encode(bytes);
        }

        private static string GenerateNonce(string codeChallenge)
        {
            return Base64UrlEncoder.Encode(
                SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(codeChallenge)));
        }

        private static async Task SendLandingPageToClient(HttpListenerContext httpContext, bool successfulLogin)
        {
            var response = httpContext.Response;

            // The success page closes itself after 3000 ms; the failure page stays open.
            var body = successfulLogin ? "<html><head></head><script>setTimeout(function() {window.close();}, 3000);</script><body>Login successful, you can now close this window/tab.</body></html>" : "<html><head></head><body>Login failed, please contact your system administrator or try to start the application again.</body></html>";
            var buffer = Encoding.UTF8.GetBytes(body);
            // The length is set before writing, so the response is sent with a fixed
            // Content-Length.
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            await responseOutput.WriteAsync(buffer, 0, buffer.Length);
            responseOutput.Close();
        }

        private static Dictionary<string, string> CreateAuthorizeParameters(string clientId, string state,
            string nonce, string codeChallenge, string redirectUri)
        {
            // These are the parameters for a PKCE code request with S256, openid scope only.
            return new Dictionary<string, string>
            {
                {"response_type", "code"},
                {"code_challenge_method", "S256"}, {"scope", "openid"}, {"nonce", nonce}, {"state", state}, {"code_challenge", codeChallenge},
                {"client_id", clientId}, { "redirect_uri", redirectUri }
            };
        }
    }

    [Guid("2423df23-3ec6-4d52-820e-ea36ea842cc8")]
    public interface ISignInResult
    {
        string RedirectUrl { get; }
        string[] AuthenticationCodes { get; }
    }

    [Guid("5e45b0a8-21db-4492-916b-3b65afdde674")]
    public class SignInResult : ISignInResult
    {
        /// <summary>
        /// Codes are kept in the order the redirects arrived, including any null entries.
        /// </summary>
        public SignInResult(string[] authenticationCodes, string redirectUrl)
        {
            RedirectUrl = redirectUrl;
            AuthenticationCodes = authenticationCodes;
        }

        public string RedirectUrl { get; protected set; }
        public string[] AuthenticationCodes { get; protected set; }
    }

    [Guid("853ce2a3-d58d-423d-8828-e8370fe94143")]
    public interface IValidateCodeResult
    {
        string AccessToken { get; }
        string IdentityToken { get; }
        IClaim[] Claims { get; }
    }

    [Guid("5a5c3e67-b853-4fbe-8d3e-b83d9eb59f20")]
    public class ValidateCodeResult : IValidateCodeResult
    {
        public ValidateCodeResult(string accessToken, string identityToken, Claim[] claims)
        {
            AccessToken = accessToken;
            IdentityToken = identityToken;
            Claims = claims;
        }

        public string AccessToken { get; protected set; }
        public string IdentityToken { get; protected set; }
        public IClaim[] Claims { get; protected set; }
    }
}
