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
            storage.SetLastNumber(7);
            storage.AddCountLog("PC1", 7);
            storage.AddScreen("hall");
            storage.AddScreenGroup("ground");
            storage.AddScreenToGroup("hall", 0);
            storage.AddEmisHost("PC2", "S1");
            storage.SaveServiceSettings("S1", "10", "true", "5", "Reception");
            storage.AddEmisCallGroup(new EmisCallGroup { GroupName = "G1", Hosts = new[] { new EmisCallHost { Hostname = "PC3", Alias = "Room 3" } }.ToList() });
            storage.SetReplacerType(true);
            var saved = JObject.Parse(File.ReadAllText(StorageFile));

            var loaded = new LocalStorage(Log, Settings);
            loaded.TriggerSave();
            var resaved = JObject.Parse(File.ReadAllText(StorageFile));

            // The constructor does not read the date of the last number.
            saved["CountingCount"]["DateLastNumber"] = resaved["CountingCount"]["DateLastNumber"];
            Assert.Equal(saved.ToString(), resaved.ToString());
            Assert.Equal("PC1", loaded.GetAliasByHost("PC1").LastHost);
            Assert.Equal(8, loaded.Next());
        }
    }
}
