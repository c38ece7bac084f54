/*
 * Tests that LocalStorage keeps its state in StorageFile and that a new instance reads that state
 * back. Changes are written to the file as they are made, so a test can inspect the JSON right
 * away or edit it before building a new instance. The tests cover a full round trip, a backup of a
 * file that cannot be loaded, ids that are not reused, and the numbering that wraps at the max and
 * starts again on another day.
 */
using System;
using System.IO;
using System.Linq;
using CallingServices.storage;
using Newtonsoft.Json.Linq;
using Xunit;
using static CallingServices.storage.StorageSchemas;

namespace CallingServices.Tests
{
    public class StorageTests : DeviceTest
    {
        [Fact]
        public void WhatTriggerSaveWritesLoadsBackAtTheNextStart()
        {
            var storage = new LocalStorage(Log, Settings);
            storage.SetHostName("PC1");
            storage.SetAlias("Desk A", "PC1");
            storage.SetMaxNumber(50);
            storage.SetStartNumber(5);
            storage.SetLastNumber(7);
            storage.AddCountLog("PC1", 7);
            storage.AddScreen("hall");
            storage.AddScreenGroup("ground");
            storage.AddScreenToGroup("hall", 0);
            storage.AddEmisHost("PC2", "S1");
            storage.SaveServiceSettings("S1", "10", "true", "5", "Reception");
            storage.SaveLedMessage("m1", "a", "b", "true");
            storage.AddEmisCallGroup(new EmisCallGroup { GroupName = "G1", Hosts = new[] { new EmisCallHost { Hostname = "PC3", Alias = "Room 3" } }.ToList() });
            storage.SetReplacerType(true);
            // Right after this call returns true, the file already holds PC4 as the group's second
            // host, so the change was saved without an explicit save.
            Assert.True(storage.AddEmisHostToGroup("G1", "PC4", "Room 4"));
            var saved = JObject.Parse(File.ReadAllText(StorageFile));
            Assert.Equal("PC4", (string)saved["EmisCallGroups"][0]["Hosts"][1]["Hostname"]);

            // A new instance loads the file, and TriggerSave writes it back; an identical string
            // means no value was lost or reordered on the way through.
            var loaded = new LocalStorage(Log, Settings);
            loaded.TriggerSave();
            var resaved = JObject.Parse(File.ReadAllText(StorageFile));

            Assert.Equal(saved.ToString(), resaved.ToString());
            Assert.Equal("PC1", loaded.GetAliasByHost("PC1").LastHost);
            // The loaded last number of 7 gives 8, which is inside the start of 5 and the max of
            // 50.
            Assert.Equal(8, loaded.Next());
        }

        [Fact]
        public void AFileThatCannotBeReadIsKeptBeforeItIsOverwritten()
        {
            var storage = new LocalStorage(Log, Settings);
            storage.SetAlias("Desk A", "PC1");
            // This group has no Hosts list set, and the file it leaves behind is the one the test
            // name calls unreadable.
            storage.AddEmisCallGroup(new EmisCallGroup { GroupName = "G1" });
            var saved = File.ReadAllText(StorageFile);

            // The second instance's first write leaves the earlier content, unchanged, in
            // StorageFile with ".bad" added to its name.
            new LocalStorage(Log, Settings).SetAlias("Desk B", "PC2");

            Assert.Equal(saved, File.ReadAllText(StorageFile + ".bad"));
            // The backup is removed so that later tests do not find it.
            File.Delete(StorageFile + ".bad");
        }

        [Fact]
        public void IdsAreNotReusedAfterARemove()
        {
            var storage = new LocalStorage(Log, Settings);
            foreach (var name in new[] { "A", "B" })
            {
                storage.SetHostName(name);
                storage.AddScreen(name);
                storage.AddScreenGroup(name);
            }
            storage.RemoveHostName("A");
            storage.RemoveScreen("A");
            storage.RemoveScreenGroup("A");
            storage.SetHostName("C");
            storage.AddScreen("C");
            storage.AddScreenGroup("C");

            var store = JObject.Parse(File.ReadAllText(StorageFile));
            foreach (var section in new[] { "HostNames", "Screens", "ScreenGroups" })
            {
                // B and C remain in each section; an id taken from the list's size would give C
                // the same id as B and fail this count of 2.
                Assert.Equal(2, store[section].Select(item => (int)item["Id"]).Distinct().Count());
            }
        }

        [Fact]
        public void TheNumberWrapsAtTheMaxAndStartsAgainOnAnotherDay()
        {
            var storage = new LocalStorage(Log, Settings);
            storage.SetStartNumber(10);
            storage.SetMaxNumber(12);
            storage.SetLastNumber(11);
            // Starting at 11 with a max of 12, Next gives 12; at the max it wraps to 11, one above
            // the start of 10.
            Assert.Equal(12, storage.Next());
            Assert.Equal(11, storage.Next());

            var store = JObject.Parse(File.ReadAllText(StorageFile));
            store["CountingCount"]["LastNumber"] = 11;
            // With the last number dated yesterday, a new instance ignores that last number of 11
            // and starts again from 10, so Next gives 11 rather than 12.
            store["CountingCount"]["DateLastNumber"] = DateTime.Now.AddDays(-1);
            File.WriteAllText(StorageFile, store.ToString());
            Assert.Equal(11, new LocalStorage(Log, Settings).Next());
        }
    }
}
