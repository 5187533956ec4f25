using System.Linq;
using Lorrefen.TravMis.Common;
using Xunit;

namespace Lorrefen.Tests
{
    public class ApiKeyStoreTests
    {
        private const string Server = "http://127.0.0.1:1/";

        public ApiKeyStoreTests()
        {
            string home = TestEnv.Home;
            new ApiKeyStore(Server).Clear();
        }

        [Fact]
        public void KeysOutliveTheStoreAndStayWithTheirServer()
        {
            new ApiKeyStore(Server).Set(" 3xk1 ", "key-a", 101, "Harbourline");
            new ApiKeyStore("http://127.0.0.1:2").Set("3XK1", "key-other", 7, "Other");

            var reopened = new ApiKeyStore("http://127.0.0.1:1/api/v1");
            ApiKeyEntry entry = reopened.Get("3XK1");
            Assert.Equal("key-a", entry.ApiKey);
            Assert.Equal(101, entry.OrgId);
            Assert.Null(reopened.Get("7QZ2"));
            Assert.Equal(new[] { "key-a" }, reopened.CandidateKeys().ToArray());
            Assert.Equal("key-other", new ApiKeyStore("http://127.0.0.1:2").Get("3xk1").ApiKey);
        }

        [Fact]
        public void RemoveKeyDropsItEverywhereAndClearEmpties()
        {
            var store = new ApiKeyStore(Server);
            store.Set("3XK1", "key-a", 0, "");
            store.Set("7QZ2", "key-a", 0, "");
            store.Set("", "key-b", 0, "");
            Assert.Equal(new[] { "key-a", "key-b" }, store.CandidateKeys().OrderBy(k => k).ToArray());
            Assert.Null(store.Get(""));

            store.RemoveKey("key-a");
            Assert.Null(store.Get("3XK1"));
            Assert.Null(store.Get("7QZ2"));
            Assert.True(store.HasAnyKey);

            store.Remove("*");
            Assert.False(store.HasAnyKey);

            store.Set("3XK1", "key-c", 0, "");
            store.Clear();
            Assert.False(new ApiKeyStore(Server).HasAnyKey);
        }
    }
}
