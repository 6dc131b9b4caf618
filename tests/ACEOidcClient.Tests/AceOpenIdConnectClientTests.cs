/*
 * Tests the client against the OidcProvider program. A static constructor starts that program once
 * on a background thread at port 58990, for client app with secret secret and user alice, then
 * polls its discovery document until it answers. Each test calls SignIn with its own loopback
 * port. Tests that redeem a code pass the first returned code and the redirect URL straight to
 * ValidateCode with the fixed verifier, whose challenge is computed once for all tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace ACEOidcClient.Tests
{
    // One class: the tests share loopback ports, and xunit runs classes in parallel.
    public class AceOpenIdConnectClientTests
    {
        private const string Authority = "http://127.0.0.1:58990";
        private const string CodeVerifier = "a-code-verifier-of-the-host-application-43chars";
        /// <summary>
        /// The challenge is the SHA-256 of the UTF-8 verifier, Base64url-encoded without padding,
        /// which is what the provider recomputes from code_verifier at the token endpoint; changing
        /// the verifier changes it too.
        /// </summary>
        private static readonly string CodeChallenge = Base64UrlEncoder.Encode(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(CodeVerifier)));
        private readonly AceOpenIdConnectClient client = new AceOpenIdConnectClient();

        static AceOpenIdConnectClientTests()
        {
            // IsBackground lets the test process exit while the provider's endless request loop is
            // still running.
            new Thread(() => OidcProvider.Program.Main(new[] { "58990", "app", "secret", "alice" })) { IsBackground = true }.Start();
            // Up to 50 attempts 100 ms apart, about five seconds in all, wait for the listener; if
            // it never answers, the constructor returns anyway and the tests fail on their own
            // calls.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    new WebClient().DownloadString(Authority + "/.well-known/openid-configuration");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void SignIn_returns_the_codes_and_the_redirect_url()
        {
            var result = client.SignIn(Authority, "app", CodeChallenge, loopbackPort: 58900, numberOfAuthenticationCodes: 2);

            Assert.Equal("http://127.0.0.1:58900/", result.RedirectUrl);
            Assert.Equal(2, result.AuthenticationCodes.Length);
            Assert.All(result.AuthenticationCodes, code => Assert.False(string.IsNullOrEmpty(code)));
            Assert.NotEqual(result.AuthenticationCodes[0], result.AuthenticationCodes[1]);
        }

        [Fact]
        public void ValidateCode_returns_the_tokens_and_claims()
        {
            var signIn = client.SignIn(Authority, "app", CodeChallenge, loopbackPort: 58905);

            var result = client.ValidateCode(Authority, "app", "secret", CodeVerifier, signIn.AuthenticationCodes[0], signIn.RedirectUrl);

            Assert.False(string.IsNullOrEmpty(result.AccessToken));
            Assert.False(string.IsNullOrEmpty(result.IdentityToken));
            Assert.Equal("alice", result.Claims.Single(c => c.Type == "sub").Value);
            Assert.Equal("alice", result.Claims.Single(c => c.Type == "name").Value);
        }

        [Fact]
        public void ValidateCode_with_a_wrong_secret_throws_the_provider_error()
        {
            var signIn = client.SignIn(Authority, "app", CodeChallenge, loopbackPort: 58905);

            // The provider rejects the secret only after the code has matched, and removes the
            // code either way; the test checks only that the provider's error text reaches the
            // exception message.
            var error = Assert.Throws<Exception>(() => client.ValidateCode(Authority, "app", "wrong", CodeVerifier, signIn.AuthenticationCodes[0], signIn.RedirectUrl));

            Assert.Contains("invalid_client", error.Message);
        }

        [Fact]
        public void SignIn_for_an_unknown_client_returns_a_null_code()
        {
            var result = client.SignIn(Authority, "unknown", CodeChallenge, loopbackPort: 58905);

            // An unknown client id makes the provider redirect with an error instead of a code,
            // and SignIn then reports a single null entry rather than throwing.
            Assert.Equal(new string[] { null }, result.AuthenticationCodes);
        }

        [Fact]
        public void SignIn_moves_to_the_next_port_and_stops_at_retries_and_timeout()
        {
            // While 58910 is held, SignIn binds the next port up and names it in the redirect URL.
            using (HoldPort(58910))
            {
                Assert.Equal("http://127.0.0.1:58911/", client.SignIn(Authority, "app", CodeChallenge, loopbackPort: 58910).RedirectUrl);
            }

            using (HoldPort(58910))
            {
                // With zero retries, a busy port fails at once instead of moving on to the next
                // one.
                var busy = Assert.Throws<Exception>(() => client.SignIn(Authority, "app", CodeChallenge, loopbackPort: 58910, portIncrementationRetries: 0));
                Assert.StartsWith("Unable to find an available port", busy.Message);
            }

            // A 1 ms timeout runs out before any redirect arrives, so the sign-in ends with this
            // exact message.
            var timeout = Assert.Throws<Exception>(() => client.SignIn(Authority, "app", CodeChallenge, timeout: 1, loopbackPort: 58920));
            Assert.Equal("Sign in operation failed. Timeout after 1ms.", timeout.Message);
            HoldPort(58920).Close(); // the timed-out sign-in no longer holds its port
        }

        /// <summary>
        /// Starts a listener on one loopback port so that SignIn finds the port taken; callers
        /// dispose or close it to free the port again.
        /// </summary>
        private static HttpListener HoldPort(int port)
        {
            var holder = new HttpListener();
            holder.Prefixes.Add($"http://127.0.0.1:{port}/");
            holder.Start();
            return holder;
        }
    }
}
