/*
 * Tests the REST clients in two ways. Most tests talk to the live test server whose address,
 * accounts, device and data come from KodoServerFixture. The envelope test uses FakeServer
 * instead: WebRequest.RegisterPrefix routes https requests to envelope.test into FakeRequest,
 * which records each request body in Requests and answers with the next string from Replies.
 * Replies and Requests are static and shared, so that test must queue its replies before the
 * client makes its first call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote;
using Xunit;

namespace TallatixKodo.Tests
{
    public partial class RestClientTests
    {
        /// <summary>
        /// Every live-server test here uses this address; the thumbnail test swaps its host for
        /// localhost.
        /// </summary>
        private static string Server => KodoServerFixture.Address;

        [Fact]
        public void Login_IsRefusedAsTrialExpired_AndTellsTheLicenceInvalid()
        {
            // Records each LicenseValidChange event as (valid, code) in the order raised. The
            // event is static, so the handler is removed in finally even if Login throws, and it
            // never outlives this test.
            var changes = new List<Tuple<bool, KodoErrorCodes>>();
            Action<bool, KodoErrorCodes> onChange = (valid, code) => changes.Add(Tuple.Create(valid, code));
            LoginService.LicenseValidChange += onChange;
            try
            {
                var response = new LoginService(Server, KodoServerFixture.UserEmail, KodoServerFixture.UserPassword, true).Login();

                // The trial-expired refusal reaches the caller as the response's error code, not
                // as an exception.
                Assert.Equal(KodoErrorCodes.TrialExpired, response.ErrorCode);
            }
            finally
            {
                LoginService.LicenseValidChange -= onChange;
            }
            // Exactly one event is expected, turning the licence invalid with TrialExpired.
            Assert.Equal(new[] { Tuple.Create(false, KodoErrorCodes.TrialExpired) }, changes);
        }

        [Fact]
        public void SessionKey_IsUnwrappedWithTheDevicePassword_AndNotWithAnother()
        {
            // Logs in with the device's client id and secret before the session key is asked for.
            new LoginService(Server, KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret).Login();
            using (var client = new BackupRESTService(Server))
            {
                var first = client.GetSessionKeyAndEncryptedKeyGuid(KodoServerFixture.DeviceGuid, "device pass 1");
                var again = client.GetSessionKeyAndEncryptedKeyGuid(KodoServerFixture.DeviceGuid, "device pass 1");
                var wrong = client.GetSessionKeyAndEncryptedKeyGuid(KodoServerFixture.DeviceGuid, "other pass");

                // A 32-byte key; asking again with the same password gives the same key and key
                // guid, while a different password gives no key at all (Item1 null).
                Assert.Equal(32, first.Item1.Length);
                Assert.Equal(first.Item1, again.Item1);
                Assert.Equal(first.Item2, again.Item2);
                Assert.Null(wrong.Item1);
            }
        }

        [Fact]
        public void EncryptionPasswordChange_TheServerAnswersNotFound_GivesTheServersErrorCode()
        {
            using (var client = new BackupRESTService(Server))
            {
                // No device named: the server has no such resource and says so in a JSON body.
                var response = client.ChangeEncryptionPassword("old", "new", null);

                // The expected code is the one the server puts in its JSON body for the missing
                // resource.
                Assert.Equal(KodoErrorCodes.CannotFindRequestedResource, response.ErrorCode);
            }
        }

        [Fact]
        public void ThumbnailAndUserPhoto_FetchedOverAndOver_EachReleaseTheirConnection()
        {
            // Puts a three-byte photo for the user in the server's data folder, so both fetches
            // below expect a length of 3.
            Directory.CreateDirectory(Path.Combine(KodoServerFixture.DataDir, "photos"));
            File.WriteAllBytes(Path.Combine(KodoServerFixture.DataDir, "photos", KodoServerFixture.UserGuid + ".jpg"), new byte[] { 0xFF, 0xD8, 1 });

            // Two connections to a server at most: an answer left open keeps one of them. The server is named
            // localhost here, so that connections left open keep none of the other tests waiting.
            for (var i = 0; i < 3; i++)
            {
                using (var users = new UserService(Server.Replace("127.0.0.1", "localhost")))
                {
                    // Three rounds make six fetches; each response must be released, or the later
                    // rounds would wait for a free connection.
                    Assert.Equal(3, users.GetThumbnail("res/userphoto/" + KodoServerFixture.UserGuid, RestoreSourceType.MobileDevice, null, null)?.Length);
                    Assert.Equal(3, users.GetUserPhotoMemoryStream(KodoServerFixture.UserGuid).Length);
                }
            }
        }

        [Fact]
        public void Tag_IsCreatedEditedAndDeleted()
        {
            using (var client = new TagRestService(Server))
            {
                // The Guid the server gives the new tag is used to edit it, find it in the list
                // and delete it.
                var tag = client.AddNewTag(new TagDTO { Name = "Invoices", Description = "2024", Scope = TagScope.USER });
                var edited = client.EditTag(tag.Guid, new TagEditDTO { Name = "Invoices 2024", Description = "paid", Scope = TagScope.USER });

                Assert.Equal("Invoices 2024", edited.Name);
                Assert.Contains(client.GetTagList(), t => t.Guid == tag.Guid && t.Name == "Invoices 2024");

                var deleted = client.DeleteTag(tag.Guid);
                // Delete may answer with no body (null) or with an OK envelope; either counts as
                // success.
                Assert.True(deleted == null || deleted.ErrorCode == KodoErrorCodes.OK);
                Assert.DoesNotContain(client.GetTagList(), t => t.Guid == tag.Guid);
            }
        }

        [Fact]
        public void DevicesUsersAndPasswordPolicy_AreRead()
        {
            // Only the devices call takes the device's credentials; the users and password-policy
            // calls are made with the address alone.
            var devices = new DevicesService(Server, KodoServerFixture.DeviceClientId, KodoServerFixture.DeviceClientSecret).GetAllDevice(KodoServerFixture.UserGuid);
            var users = new UserService(Server).GetAllUser();
            var policy = new UserService(Server).GetPasswordPolicy(KodoServerFixture.UserEmail);

            // DESK, Anna and the minimum length of 8 are the data the fixture's server holds.
            Assert.Contains(devices, d => d.Guid == KodoServerFixture.DeviceGuid && d.Name == "DESK");
            Assert.Contains(users, u => u.Guid == KodoServerFixture.UserGuid && u.FirstName == "Anna");
            Assert.Equal(KodoErrorCodes.OK, policy.ErrorCode);
            Assert.Equal(8, policy.Content.MinPasswordLength);
        }

        [Fact]
        public void Login_ReadsTheEnvelope_UnknownCodeBecomesOther_UnauthorizedIsAskedAgain()
        {
            // The first reply carries errorCode -1 and no content, which the client treats as
            // unauthorized and answers by logging in again. The second reply carries a code
            // KodoErrorCodes does not know, so it is mapped to Other while its content is still
            // read.
            FakeServer.Replies.Enqueue("{\"errorCode\":-1,\"content\":null}");
            FakeServer.Replies.Enqueue("{\"errorCode\":-424242,\"content\":{\"description\":\"No such code\",\"userGuid\":\"u1\"}}");

            var response = new LoginService(FakeServer.Host, "user", "secret", false).Login();

            // Two recorded requests prove the retry, and the second one's body holds the user name
            // as JSON.
            Assert.Equal(2, FakeServer.Requests.Count);
            Assert.Contains("\"userName\":\"user\"", FakeServer.Requests[1]);
            Assert.Equal(KodoErrorCodes.Other, response.ErrorCode);
            Assert.Equal("No such code", response.Content.Description);
        }

        /// <summary>
        /// Answers the https requests of the REST clients to FakeServer.Host with the queued replies.
        /// </summary>
        private class FakeServer : IWebRequestCreate
        {
            /// <summary>
            /// Host is a const, so reading it does not run the static constructor. Enqueuing into
            /// Replies is what first touches the class, so that must happen before the client's
            /// first request for the prefix to be registered.
            /// </summary>
            public const string Host = "envelope.test";
            /// <summary>
            /// Replies are consumed in order, one per GetResponse, and Dequeue throws
            /// InvalidOperationException when the queue is empty. Neither list is cleared between
            /// tests.
            /// </summary>
            public static readonly Queue<string> Replies = new Queue<string>();
            public static readonly List<string> Requests = new List<string>();

            static FakeServer()
            {
                WebRequest.RegisterPrefix("https://" + Host + "/", new FakeServer());
            }

            public WebRequest Create(Uri uri) => new FakeRequest(uri);

            /// <summary>
            /// Only the members the REST clients use are overridden; any other member keeps
            /// WebRequest's base behaviour.
            /// </summary>
            private class FakeRequest : WebRequest
            {
                private readonly MemoryStream _body = new MemoryStream();
                public FakeRequest(Uri uri) { RequestUri = uri; }
                public override Uri RequestUri { get; }
                public override string Method { get; set; }
                public override WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
                public override string ContentType { get; set; }
                public override long ContentLength { get; set; }
                public override ICredentials Credentials { get; set; }
                public override IWebProxy Proxy { get; set; }
                public override bool UseDefaultCredentials { get; set; }
                public override int Timeout { get; set; }
                /// <summary>
                /// The same buffer is returned on every call, so the body is whatever the client
                /// wrote. ToArray still works after the client closes the stream.
                /// </summary>
                public override Stream GetRequestStream() => _body;

                public override WebResponse GetResponse()
                {
                    // The body is recorded as UTF-8 text before answering, so tests can check what
                    // was sent.
                    Requests.Add(Encoding.UTF8.GetString(_body.ToArray()));
                    return new FakeResponse(Replies.Dequeue());
                }
            }

            private class FakeResponse : WebResponse
            {
                private readonly byte[] _reply;
                public FakeResponse(string reply) { _reply = Encoding.UTF8.GetBytes(reply); }
                /// <summary>
                /// The setters do nothing, because the length and type are fixed by the reply text.
                /// </summary>
                public override long ContentLength { get => _reply.Length; set { } }
                public override string ContentType { get => "application/json"; set { } }
                public override WebHeaderCollection Headers { get; } = new WebHeaderCollection();
                /// <summary>
                /// Each call returns a new stream, so every read starts at the beginning of the
                /// reply.
                /// </summary>
                public override Stream GetResponseStream() => new MemoryStream(_reply);
            }
        }
    }
}
