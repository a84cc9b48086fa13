/*
 * Saves two FreeProfiles with one FreeProfileStore and loads them with a new one. A remembered
 * password, even one holding |, must come back from GetPassword while ProtectedPassword differs
 * from it. An empty password must load as empty, and profile order is kept.
 */
using System.Collections.Generic;
using Xunit;

namespace EvneRio.Tests
{
    public class FreeProfileStoreTests
    {
        [Fact]
        public void SavedProfilesLoadWithTheRememberedPasswordOnly()
        {
            FreeProfile remembered = new FreeProfile { Name = "Blue Sky", CrewCenterUrl = "http://127.0.0.1:1", PilotId = "BSK001" };
            remembered.SetPassword("s3cret|pass");
            FreeProfile forgotten = new FreeProfile { Name = "Other", PilotId = "OTH002" };
            forgotten.SetPassword("");

            new FreeProfileStore().Save(new List<FreeProfile> { remembered, forgotten });
            List<FreeProfile> loaded = new FreeProfileStore().Load();

            Assert.Equal(2, loaded.Count);
            Assert.NotEqual("s3cret|pass", loaded[0].ProtectedPassword);
            Assert.Equal("s3cret|pass", loaded[0].GetPassword());
            Assert.Equal("BSK001", loaded[0].PilotId);
            Assert.Equal("", loaded[1].GetPassword());
        }
    }
}
