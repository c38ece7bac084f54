/*
 * Keeps the calling service's local settings in memory and mirrors them to a single JSON file. The
 * constructor loads that file into typed lists, or starts with empty defaults when the file is
 * missing or cannot be parsed. All of those lists hang off one LocalStore object. Every mutating
 * method edits that object and then calls TriggerSave, which serialises the whole store and
 * rewrites the file. The public methods cover host names, aliases, the daily counting number and
 * its log, screens and screen groups, EMIS hosts and settings, LED messages and EMIS call groups.
 */
using Integrate.SharedFunctions;
using Newtonsoft.Json;
using static CallingServices.storage.StorageSchemas;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallingServices.storage
{
    /// <summary>
    /// Handles all the local storage methods
    /// </summary>
    internal class LocalStorage
    {
        /// <summary>
        /// These lists are filled only in the constructor and handed to _localStore. Later methods
        /// read and write through _localStore alone. After ResetAllAliases, UpdateAlias, ResetLog
        /// or RemoveAllGroups swap in a new list, the matching field still points at the earlier
        /// list.
        /// </summary>
        private readonly List<HostNames> _hostNames;
        private readonly List<Alias> _aliases;
        private readonly CountingCount _countingCount;
        private readonly List<CountingCountLog> _countingCountLogs;
        private readonly List<Screens> _screens;
        private readonly List<ScreenGroups> _screenGroups;
        private readonly List<EMIShostnames> _emisHostNames;
        private readonly List<EMISserviceSettings> _emisSettings;
        private readonly List<LedMessage> _ledMessages;
        private readonly List<EmisCallGroup> _emisCallGroups;

        /// <summary>
        /// This is the single object that TriggerSave serialises, so anything that must survive a
        /// restart has to be reachable from it.
        /// </summary>
        private LocalStore _localStore;

        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;

        private readonly LocalFileStorage _localFileStorageJson;


        /// <summary>
        /// The call log lives only in memory. It is not part of _localStore, so TriggerSave never
        /// writes it to the JSON file.
        /// </summary>
        private CallLog _callLog;

        /// <summary>
        /// This lock guards only SetLastNumber, SetStartNumber and Next. No other method takes it,
        /// so concurrent edits of the other lists are not serialised by this class.
        /// </summary>
        private Object _thisLock = new Object();

        /// <summary>
        /// The constructor takes one of three paths: no file gives an empty default store, a
        /// readable file gives the stored data, and any exception while reading or converting gives
        /// an empty store plus a copy of the bad file.
        /// </summary>
        public LocalStorage(Log log, CallGlobalSettings gSet)
        {
            //passed variables Setter
            _runningLog = log;
            _globalSettings = gSet;
            // The file storage object is built before anything else because both the existence
            // check and the read below go through it.
            _localFileStorageJson = new LocalFileStorage(_runningLog, _globalSettings);
            _callLog = new CallLog(_runningLog);

            //check if file exists
            if (!_localFileStorageJson.CheckFile())
            {
                // This is the no-file path. The counter starts at 0 with a maximum of 999 and
                // today's date. StartNumber keeps the default of its type.
                _hostNames = new List<HostNames>();
                _aliases = new List<Alias>();
                _countingCount = new CountingCount {ToNumber = 999, LastNumber = 0, DateLastNumber = DateTime.Now};
                _countingCountLogs = new List<CountingCountLog>();
                _screens = new List<Screens>();
                _screenGroups = new List<ScreenGroups>();
                _emisHostNames = new List<EMIShostnames>();
                _emisSettings = new List<EMISserviceSettings>();
                _ledMessages = new List<LedMessage>();
                _emisCallGroups = new List<EmisCallGroup>();


                // This default store is not written to disk here; the file is first created by
                // whichever later call reaches TriggerSave.
                _localStore = new LocalStore()
                {
                    HostNames = _hostNames,
                    Alias = _aliases,
                    CountingCount = _countingCount,
                    CountingCountLog = _countingCountLogs,
                    Screens = _screens,
                    ScreenGroups = _screenGroups,
                    EmisHosts = _emisHostNames,
                    EmisSettings = _emisSettings,
                    LedMessages = _ledMessages,
                    ReplacerType = false,
                    EmisCallGroups = _emisCallGroups
                };
                // The early return skips the parse block, so a missing file is never treated as a
                // bad one.
                return;
            }



            // Any missing or wrongly shaped section inside this block throws, and control passes
            // to the catch below. There the partly filled lists are replaced by new empty ones.
            try
            {
                // read json string
                var resultRead = _localFileStorageJson.Read();
                // The JSON is parsed untyped, so each property is read by the same names
                // LocalStore has when TriggerSave serialises it. Renaming a LocalStore property
                // therefore breaks loading of existing files.
                dynamic storedResult = JsonConvert.DeserializeObject(resultRead);

                _hostNames = new List<HostNames>();
                _aliases = new List<Alias>();
                // DateLastNumber is not set in this initializer; it is taken from the file a few
                // lines below.
                _countingCount = new CountingCount {ToNumber = 999, LastNumber = 0};
                _countingCountLogs = new List<CountingCountLog>();
                _screens = new List<Screens>();
                _screenGroups = new List<ScreenGroups>();
                _emisHostNames = new List<EMIShostnames>();
                _emisSettings = new List<EMISserviceSettings>();
                _ledMessages = new List<LedMessage>();
                _emisCallGroups = new List<EmisCallGroup>();


                //process host names
                foreach (var hnn in storedResult.HostNames)
                {
                    // Ids are read back with Convert.ToInt32 so that the Id-based numbering in
                    // SetHostName continues from the stored values.
                    var hostName = new HostNames
                    {
                        Id = Convert.ToInt32(hnn.Id),
                        HostName = hnn.HostName
                    };
                    _hostNames.Add(hostName);
                }

                //process alias
                foreach (var alias in storedResult.Alias)
                {
                    var storedAlias = new Alias
                    {
                        Name = alias.Name,
                        LastHost = alias.LastHost
                    };
                    _aliases.Add(storedAlias);
                }

                //process number setting
                _countingCount.ToNumber = Convert.ToInt32(storedResult.CountingCount.ToNumber);
                // StartNumber is read like the other counter fields. Next uses it as the base when
                // the count wraps or the day changes.
                _countingCount.LastNumber = Convert.ToInt32(storedResult.CountingCount.LastNumber);
                _countingCount.StartNumber = Convert.ToInt32(storedResult.CountingCount.StartNumber);
                _countingCount.DateLastNumber = Convert.ToDateTime(storedResult.CountingCount.DateLastNumber);

                
                //process last log
                foreach (var cclh in storedResult.CountingCountLog)
                {
                    var countLog = new CountingCountLog
                    {
                        LastHost = cclh.LastHost,
                        Number = Convert.ToInt32(cclh.Number)
                    };
                    _countingCountLogs.Add(countLog);
                }

                //process screens
                foreach (var scr in storedResult.Screens)
                {
                    var groupId = new List<int>();
                    // Each stored group id is converted to int one by one to rebuild the screen's
                    // GroupId list.
                    foreach (var gid in scr.GroupId)
                    {
                        groupId.Add(Convert.ToInt32(gid));
                    }

                    var screen = new Screens
                    {
                        Id = Convert.ToInt32(scr.Id),
                        Name = scr.Name,
                        GroupId = groupId
                    };




                    _screens.Add(screen);
                }

                //process screen groups
                foreach (var scg in storedResult.ScreenGroups)
                {
                    var screenGroup = new ScreenGroups
                    {
                        Id = Convert.ToInt32(scg.Id),
                        Name = scg.Name
                    };
                    _screenGroups.Add(screenGroup);
                }



                //process emis host names
                foreach (var eh in storedResult.EmisHosts)
                {
                    var emisHost = new EMIShostnames
                    {
                        ComputerName = eh.ComputerName,
                        ServiceID = eh.ServiceID
                    };

                    _emisHostNames.Add(emisHost);
                }

                //process emis settings
                foreach (var es in storedResult.EmisSettings)
                {
                    var emisSetting = new EMISserviceSettings
                    {
                        ServiceId = es.ServiceId,
                        LedBeep = es.LedBeep,
                        Description = es.Description,
                        LedHangTime = es.LedHangTime,
                        LedQueueDuration = es.LedQueueDuration
                    };

                    _emisSettings.Add(emisSetting);
                }

                //process led messages
                foreach (var lm in storedResult.LedMessages)
                {
                    var ledMessage = new LedMessage
                    {
                        Description = lm.Description,
                        LineOneMessage = lm.LineOneMessage,
                        LineTwoMessage = lm.LineTwoMessage,
                        TwoLineMode = lm.TwoLineMode
                    };

                    _ledMessages.Add(ledMessage);
                }

                //process replacer setting
                var rType = Convert.ToBoolean((string)storedResult.ReplacerType);

                //process emis call group

               foreach (var es in storedResult.EmisCallGroups)
               {
                    // The hosts of each call group are rebuilt as new EmisCallHost objects before
                    // the group itself is created.
                    List<EmisCallHost> emisCallHosts = new List<EmisCallHost>();
                    foreach(var eh in es.Hosts)
                    {
                        EmisCallHost emisCallHost = new EmisCallHost()
                        {
                            Alias = eh.Alias,
                            Hostname = eh.Hostname
                        };

                        emisCallHosts.Add(emisCallHost);
                    }

                   var callGroup = new EmisCallGroup
                   {
                       GroupName = es.GroupName,
                       Hosts = emisCallHosts
                   };

                   _emisCallGroups.Add(callGroup);
               }
                

                // ReplacerType is taken from rType, which is converted from the stored value as a
                // string.
                _localStore = new LocalStore()
                {
                    HostNames = _hostNames,
                    Alias = _aliases,
                    CountingCount = _countingCount,
                    CountingCountLog = _countingCountLogs,
                    Screens = _screens,
                    ScreenGroups = _screenGroups,
                    EmisHosts = _emisHostNames,
                    EmisSettings = _emisSettings,
                    LedMessages = _ledMessages,
                    ReplacerType = rType,
                    EmisCallGroups = _emisCallGroups
                };
            }
            catch (Exception e)
            {
                // The full exception text is logged before the store falls back to empty lists.
                _runningLog.LogError("LocalStorage", "Failed to read JSON.  Error: " + e);
                // KeepCopy is called with ".bad" before any save can overwrite the unreadable
                // file.
                _localFileStorageJson.KeepCopy(".bad");
                _hostNames = new List<HostNames>();
                _aliases = new List<Alias>();
                // In this fallback DateLastNumber is not set. Whether the first Next sees a new
                // day depends on that property's default.
                _countingCount = new CountingCount { ToNumber = 999, LastNumber = 0 };
                _countingCountLogs = new List<CountingCountLog>();
                _screens = new List<Screens>();
                _screenGroups = new List<ScreenGroups>();
                _emisHostNames = new List<EMIShostnames>();
                _emisSettings = new List<EMISserviceSettings>();
                _ledMessages = new List<LedMessage>();
                _emisCallGroups = new List<EmisCallGroup>();

                // ReplacerType is left out here, so it keeps LocalStore's default.
                _localStore = new LocalStore()
                {
                    HostNames = _hostNames,
                    Alias = _aliases,
                    CountingCount = _countingCount,
                    CountingCountLog = _countingCountLogs,
                    Screens = _screens,
                    ScreenGroups = _screenGroups,
                    EmisHosts = _emisHostNames,
                    EmisSettings = _emisSettings,
                    LedMessages = _ledMessages,
                    EmisCallGroups = _emisCallGroups
                };
            }
        }


        /// <summary>
        /// Count the hostnames stored
        /// </summary>
        /// <returns></returns>
        public int CountHostNames()
        {
            // Counts entries in the live list, so the result reflects any changes made since
            // loading.
            return _localStore.HostNames.Count;
        }

        /// <summary>
        /// Add a host name, returns if false the host already exists
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public bool SetHostName(string hostName)
        {
            // The duplicate check compares names exactly and is case-sensitive. A match only
            // suppresses the add and does not stop the loop.
            var add = true;
            foreach (var hn in _localStore.HostNames)
            {
                if (hn.HostName.Equals(hostName))
                {
                    add = false;
                }
            }

            if (add)
            {
                // The new Id is the largest existing Id plus one; an empty list gives -1 + 1 = 0,
                // and Ids {0, 3} give 4. Gaps left by removals are not reused.
                var hostNames = new HostNames()
                {
                    Id = _localStore.HostNames.Select(h => h.Id).DefaultIfEmpty(-1).Max() + 1,
                    HostName = hostName
                };
                _localStore.HostNames.Add(hostNames);
            }
            

            // The store is saved whether or not a host was added. The return value alone tells the
            // caller that a duplicate was refused.
            TriggerSave();
            return add;
        }

        /// <summary>
        /// Removes a hostname
        /// </summary>
        /// <param name="hostName"></param>
        public void RemoveHostName(string hostName)
        {
            // The loop walks a ToList copy so that removing from the live list does not break
            // enumeration. Every entry with that exact name is removed.
            foreach (var hn in _localStore.HostNames.ToList())
            {
                if (hn.HostName.Equals(hostName))
                {
                    _localStore.HostNames.Remove(hn);
                }
            }
            TriggerSave();
        }


        /// <summary>
        /// Get all the host names
        /// </summary>
        /// <returns></returns>
        public List<HostNames> GetAllHosts()
        {
            // The live list is returned, not a copy, so callers that change it change the store
            // without triggering a save.
            return _localStore.HostNames;
        }


        /// <summary>
        /// Count the aliases
        /// </summary>
        /// <returns></returns>
        public int CountAliases()
        {
            return _localStore.Alias.Count;
        }

        /// <summary>
        /// Reset all the called hostnames
        /// </summary>
        public void ResetAllAliases()
        {
            //get all linked hosts
            var newAliases = new List<Alias>();
            // The same Alias objects are kept with LastHost set to an empty string. Only the list
            // that holds them is new.
            foreach (var al in _localStore.Alias)
            {
                al.LastHost = "";
                newAliases.Add(al);
            }
            // Assigning a new list to _localStore detaches the _aliases field from the store.
            _localStore.Alias = newAliases;
            TriggerSave();
        }


        /// <summary>
        /// Set an alias
        /// </summary>
        /// <param name="aliasName"></param>
        /// <param name="aliasLastHost"></param>
        /// <returns></returns>
        public bool SetAlias(string aliasName, string aliasLastHost)
        {
            // An alias is added only if no stored alias has exactly this name. The store is saved
            // either way.
            var add = true;
            foreach (var tal in _localStore.Alias)
            {
                if (tal.Name.Equals(aliasName))
                {
                    add = false;
                }
            }

            if (add)
            {
                var alias = new Alias()
                {
                    Name = aliasName,
                    LastHost = aliasLastHost
                };
                _localStore.Alias.Add(alias);
            }
            

            TriggerSave();
            return add;
        }


        /// <summary>
        /// Get all the alias objects
        /// </summary>
        /// <returns></returns>
        public List<Alias> GetAllAliases()
        {
            return _localStore.Alias;
        }

        /// <summary>
        /// Get an alias object
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Alias GetAlias(string name)
        {
            // When no name matches, the method returns a fresh Alias rather than null. Callers can
            // tell by its unset fields, which is how UpdateAlias checks Name.
            var newAlias = new Alias();
            foreach (var a in _localStore.Alias)
            {
                if (a.Name.Equals(name))
                {
                    return a;
                }
            }
            return newAlias;
        }

        /// <summary>
        /// Get an alias object
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public Alias GetAliasByHost(string hostName)
        {
            var newAlias = new Alias();

            // A null host returns an empty Alias before the loop, where ToUpper on the argument
            // would throw.
            if (hostName == null)
            {
                return newAlias;
            }
            foreach (var a in _localStore.Alias)
            {
                // The comparison ignores case by upper-casing both sides, and the first alias
                // whose LastHost matches is returned.
                if (a.LastHost.ToUpper().Equals(hostName.ToUpper()))
                {
                    return a;
                }
            }
            return newAlias;
        }

        /// <summary>
        /// Update an alias
        /// </summary>
        /// <param name="aliasString"></param>
        /// <param name="aliasLast"></param>
        /// <returns></returns>
        public bool UpdateAlias(string aliasString, string aliasLast)
        {
            try
            {
                // The placeholder Alias has a null Name. If no alias matches, the Name check below
                // fails and the method returns false.
                var updateAlias = new Alias();

                foreach (var a in _localStore.Alias)
                {
                    if (a.Name.Equals(aliasString))
                    {
                        // There is no break, so if names repeat, the last matching alias is the
                        // one updated.
                        updateAlias = a;
                    }
                }

                // The alias is removed now and re-added at the end. On a miss, Remove on the
                // placeholder simply finds nothing.
                _localStore.Alias.Remove(updateAlias);

                // The update proceeds only when a stored alias was found, because the
                // placeholder's Name stays null.
                if (updateAlias.Name != null)
                {
                    updateAlias.LastHost = aliasLast;

                    var newAlias = new List<Alias>();
                    // Any other alias holding the same host has its LastHost cleared, so one host
                    // maps to one alias. Example: A→host1 and B→host2, then UpdateAlias("B",
                    // "host1") leaves A with "" and B with host1, and B ends up last in the list.
                    foreach (var a in _localStore.Alias)
                    {
                        if (a.LastHost.Equals(aliasLast))
                        {
                            a.LastHost = "";
                        }
                        newAlias.Add(a);
                    }

                    _localStore.Alias = newAlias;

                    // The updated alias goes back in after the list rebuild, so the clearing loop
                    // above never blanks its new host.
                    _localStore.Alias.Add(updateAlias);
                    TriggerSave();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Any exception is reported only as false, with nothing logged.
                return false;
            }
        }



        /// <summary>
        /// Removes an alias
        /// </summary>
        /// <param name="aliasName"></param>
        public void RemoveAlias(string aliasName)
        {
            // A ToList copy is walked so that every alias with this exact name can be removed from
            // the live list.
            foreach (var a in _localStore.Alias.ToList())
            {
                if (a.Name.Equals(aliasName))
                {
                    _localStore.Alias.Remove(a);
                }
            }
            TriggerSave();
        }

        public void SetReplacerType(bool status)
        {
            _localStore.ReplacerType = status;
            TriggerSave();
        }

        public bool GetReplacerType()
        {
            return _localStore.ReplacerType;
        }

        public int GetMaxNumber()
        {
            return _localStore.CountingCount.ToNumber;
        }

        public int GetLastNumber()
        {
            return _localStore.CountingCount.LastNumber;
        }

        public int GetStartNumber()
        {
            return _localStore.CountingCount.StartNumber;
        }

        public void SetMaxNumber(int to_number)
        {
            _localStore.CountingCount.ToNumber = to_number;
            TriggerSave();
        }

        public void SetLastNumber(int last_number)
        {
            // Taking the same lock as Next keeps a direct write from interleaving with an
            // increment.
            lock (_thisLock)
            {
                _localStore.CountingCount.LastNumber = last_number;
                TriggerSave();
            }
        }

        public void SetStartNumber(int start_number)
        {
            lock (_thisLock)
            {
                _localStore.CountingCount.StartNumber = start_number;
                TriggerSave();
            }
        }

        /// <summary>
        /// Iterates the last number
        /// also checks the last number when the day counter changes
        /// </summary>
        /// <returns></returns>
        public int Next()
        {
            // The method holds the lock for the whole read-modify-return, so two callers never get
            // the same number. Only the reset branch saves, through ResetLog; a plain increment
            // stays in memory until some later call runs TriggerSave.
            lock (_thisLock)
            {
                // CheckDay runs first on every call, so the stored date is refreshed on a day
                // change even when the maximum has also been reached. Same day with LastNumber 41
                // and maximum 999 returns 42.
                if (CheckDay() && _localStore.CountingCount.LastNumber < GetMaxNumber())
                {
                    _localStore.CountingCount.LastNumber = _localStore.CountingCount.LastNumber + 1;
                }
                else
                {
                    // This branch runs on a new day or once LastNumber reaches the maximum. The
                    // count log is cleared and numbering restarts at StartNumber + 1. With start 0
                    // and maximum 999, the call after 999 returns 1.
                    ResetLog();
                    _localStore.CountingCount.LastNumber = GetStartNumber();
                    _localStore.CountingCount.LastNumber = _localStore.CountingCount.LastNumber + 1;

                }
                // The returned value is the newly stored LastNumber, read while the lock is still
                // held.
                return _localStore.CountingCount.LastNumber;
            }
        }

        /// <summary>
        /// Checks the date counter
        /// </summary>
        /// <returns></returns>
        private bool CheckDay()
        {
            // Only the date parts are compared, so any time on the same calendar day counts as
            // unchanged.
            var rightNow = DateTime.Now;
            if (rightNow.Date == _localStore.CountingCount.DateLastNumber.Date)
            {
                //no need to change
                return true;
            }
            else
            {
                // Changing the date here is a side effect: the next call on the same day returns
                // true.
                _localStore.CountingCount.DateLastNumber = rightNow;
                return false;
            }

        }

        /// <summary>
        /// Add to the count log history
        /// </summary>
        /// <param name="last_host"></param>
        /// <param name="number"></param>
        public void AddCountLog(string last_host, int number)
        {
            // Entries are appended without a duplicate check, so the same number can be logged
            // more than once.
            var cCountLog = new CountingCountLog()
            {
                LastHost = last_host,
                Number = number,
            };
            _localStore.CountingCountLog.Add(cCountLog);
            TriggerSave();
        }


        /// <summary>
        /// Gets the count log history
        /// </summary>
        /// <returns></returns>
        public List<CountingCountLog> GetCountLog()
        {
            return _localStore.CountingCountLog;
        }

        /// <summary>
        /// Gets the CountingCountLog by number
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public CountingCountLog GetCountLogByNumber(int number)
        {
            // The first entry with this number is returned. When none matches, a new empty entry
            // comes back instead of null.
            var newCCLog = new CountingCountLog();

            foreach (var a in _localStore.CountingCountLog)
            {
                if (a.Number == number)
                {
                    return a;
                }
            }
            return newCCLog;
        }

        /// <summary>
        /// Sets the countlog to new empty
        /// </summary>
        public void ResetLog()
        {
            // A new list replaces the old one. Next calls this on every wrap or day change, so the
            // log covers only the current run of numbers.
            var newList = new List<CountingCountLog>();
            _localStore.CountingCountLog = newList;
            TriggerSave();
        }


        //Screens

        /// <summary>
        /// Counts the screens
        /// </summary>
        /// <returns></returns>
        public int CountScreens()
        {
            return _localStore.Screens.Count;
        }

        public void AddScreen(string screenName)
        {
            // Screens with a null name are skipped in the duplicate check instead of throwing.
            var add = true;
            foreach (var s in _localStore.Screens)
            {
                // Names are compared exactly and case-sensitively.
                if (s.Name != null && s.Name.Equals(screenName))
                {
                    add = false;
                }
            }

            if (add)
            {
                var newScreen = new Screens()
                {
                    Id = _localStore.Screens.Select(sc => sc.Id).DefaultIfEmpty(-1).Max() + 1,
                    Name = screenName,
                    GroupId = new List<int>()
                };
                _localStore.Screens.Add(newScreen);
                // Unlike SetHostName, this saves only when a screen was actually added.
                TriggerSave();
            }
        }

        public void RemoveScreen(string name)
        {
            foreach (var s in _localStore.Screens.ToList())
            {
                if (s.Name.Equals(name))
                {
                    _localStore.Screens.Remove(s);
                }
            }
            TriggerSave();
        }

        /// <summary>
        /// Adds a screen to a screen group
        /// </summary>
        /// <param name="name"></param>
        /// <param name="group"></param>
        public void AddScreenToGroup(string name, int group)
        {
            // The index i follows the foreach position so the matching screen can be reached
            // through the list indexer. The break stops at the first screen with this name.
            var i = 0;
            foreach (var scr in _localStore.Screens)
            {
                if (scr.Name.Equals(name))
                {
                    // The group id is appended without checking that it is already present or that
                    // such a screen group exists. Adding it twice leaves two entries.
                    _localStore.Screens[i].GroupId.Add(group);
                    break;
                }
                i++;
            }
            TriggerSave();
        }

        /// <summary>
        /// Removes a screen from a screen group
        /// </summary>
        /// <param name="name"></param>
        /// <param name="group"></param>
        public void RemoveScreenFromGroup(string name, int group)
        {
            var i = 0;
            foreach (var scr in _localStore.Screens)
            {
                if (scr.Name.Equals(name))
                {
                    // List.Remove drops only the first occurrence of the id, so a duplicated id
                    // needs one call per copy.
                    _localStore.Screens[i].GroupId.Remove(group);
                    break;
                }
                i++;
            }
            TriggerSave();
        }

        /// <summary>
        /// Count all screen group
        /// </summary>
        /// <returns></returns>
        public int CountScreenGroups()
        {
            return _localStore.ScreenGroups.Count;
        }

        public void AddScreenGroup(string name)
        {
            // The same add-once pattern as screens is used; the store is saved only when a new
            // group is added.
            var add = true;
            foreach (var s in _localStore.ScreenGroups)
            {
                if (s.Name.Equals(name))
                {
                    add = false;
                }
            }

            if (add)
            {
                var cScreenGroups = new ScreenGroups
                {
                    Id = _localStore.ScreenGroups.Select(g => g.Id).DefaultIfEmpty(-1).Max() + 1,
                    Name = name
                };

                _localStore.ScreenGroups.Add(cScreenGroups);
                TriggerSave();
            }
        }

        public void RemoveScreenGroup(string name)
        {
            // Removing from the list being enumerated is only possible because the break follows
            // at once, so only the first group with this name goes.
            foreach (var s in _localStore.ScreenGroups)
            {
                if (s.Name.Equals(name))
                {
                    // Screens whose GroupId lists hold this group's Id keep it; nothing here
                    // touches the screens.
                    _localStore.ScreenGroups.Remove(s);
                    break;
                }
            }

            TriggerSave();
        }

        /// <summary>
        /// Gets the call log
        /// </summary>
        /// <returns></returns>
        public CallLog GetCallLog()
        {
            // The current in-memory call log object is returned.
            return _callLog;
        }

        /// <summary>
        /// Sets the call log
        /// </summary>
        /// <param name="saveLog"></param>
        public void SaveCallLog(CallLog saveLog)
        {
            // The reference is only replaced in memory; nothing is written to the JSON file.
            _callLog = saveLog;
        }

        /// <summary>
        /// Checks if the Host is valid or exists in the system
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public bool ValidEmisHost(string hostName)
        {
            var found = false;
            // The host name match ignores case using the invariant culture, and the service id is
            // not considered in this overload.
            var emisHosts = _localStore.EmisHosts.ToList();
            foreach (var host in emisHosts)
            {
                if (host.ComputerName.Equals(hostName, StringComparison.InvariantCultureIgnoreCase))
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Checks if the exact Host is valid or exists in the system
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="servId"></param>
        /// <returns></returns>
        public bool ValidEmisHost(string hostName, string servId)
        {
            var found = false;
            var emisHosts = _localStore.EmisHosts.ToList();
            foreach (var host in emisHosts)
            {
                // The host name match ignores case, while the service id must match exactly. Only
                // both together count as found.
                if (host.ComputerName.Equals(hostName, StringComparison.InvariantCultureIgnoreCase) && host.ServiceID.Equals(servId))
                {
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Adds a Hostname and serviceID to the storage
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="servId"></param>
        /// <returns></returns>
        public bool AddEmisHost(string hostName, string servId)
        {
            // Uniqueness is on the host-and-service pair, so one computer can be stored under
            // several service ids.
            var add = true;
            var emisHosts = _localStore.EmisHosts.ToList();
            foreach (var host in emisHosts)
            {
                if (host.ComputerName.Equals(hostName, StringComparison.InvariantCultureIgnoreCase) && host.ServiceID.Equals(servId))
                {
                    add = false;
                }
            }
            
            if (add)
            {
                var newHost = new EMIShostnames()
                {
                    ComputerName = hostName,
                    ServiceID = servId
                };
                _localStore.EmisHosts.Add(newHost);
            }
            
            // The store is saved even when the pair already existed, and the return value reports
            // whether it was added.
            TriggerSave();
            return add;
        }

        /// <summary>
        /// Removes a hostname
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="servId"></param>
        public void RemoveEmisHost(string hostName, string servId)
        {
            // A ToList copy is walked so that every matching pair can be removed from the live
            // list.
            var emisHosts = _localStore.EmisHosts.ToList();
            foreach (var host in emisHosts)
            {
                if (host.ComputerName.Equals(hostName, StringComparison.InvariantCultureIgnoreCase) && host.ServiceID.Equals(servId))
                {
                    _localStore.EmisHosts.Remove(host);
                }
            }
            TriggerSave();
        }

        /// <summary>
        /// Removes all hostnames and serviceIds by serviceId
        /// </summary>
        /// <param name="servId"></param>
        public void RemoveEmisHostsByServiceId(string servId)
        {
            var emisHosts = _localStore.EmisHosts.ToList();
            foreach (var host in emisHosts)
            {
                // The service id is compared exactly; every host registered under it is removed.
                if (host.ServiceID.Equals(servId))
                {
                    _localStore.EmisHosts.Remove(host);
                }
            }
            TriggerSave();
        }

        /// <summary>
        /// Saves the service settings
        /// </summary>
        /// <param name="servId"></param>
        /// <param name="hangtime"></param>
        /// <param name="beep"></param>
        /// <param name="queueDuration"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public bool SaveServiceSettings(string servId, string hangtime, string beep, string queueDuration, string description)
        {
            bool status = true;
            // This works as an upsert keyed by ServiceId. Any existing entries for the id are
            // removed from the live list while a copy is walked.
            var settings = _localStore.EmisSettings.ToList();
            foreach (var setting in settings)
            {
                if (setting.ServiceId.Equals(servId))
                {
                    status = false;
                    // status goes false once an existing entry is found, so the return value is
                    // true only when the service id was new.
                    _localStore.EmisSettings.Remove(setting);
                }
            }

            //add
            {
                
                    // Convert.ToBoolean accepts "true" or "false" in any case and turns null into
                    // false. Other text throws, and by then the old entry has already been removed
                    // from the in-memory list.
                    var emisSetting = new EMISserviceSettings()
                    {
                        ServiceId = servId,
                        Description = description,
                        LedBeep = Convert.ToBoolean(beep),
                        LedHangTime = hangtime,
                        LedQueueDuration = queueDuration
                    };

                    _localStore.EmisSettings.Add(emisSetting);
                
            }
            TriggerSave();
            // The replacement entry is always added and saved before status is returned.
            return status;
        }



        /// <summary>
        /// Saves the LED Messages
        /// </summary>
        /// <param name="description"></param>
        /// <param name="LineOneMessage"></param>
        /// <param name="LineTwoMessage"></param>
        /// <param name="TwoLineMode"></param>
        /// <returns></returns>
        public bool SaveLedMessage(string description, string LineOneMessage, string LineTwoMessage, string TwoLineMode)
        {

            // This is the same upsert pattern as SaveServiceSettings, keyed by exact Description.
            // It returns true for a new description and false when an existing one was replaced.
            bool status = true;
            var messages = _localStore.LedMessages.ToList();
            foreach (var message in messages)
            {
                if (message.Description.Equals(description))
                {
                    status = false;
                    _localStore.LedMessages.Remove(message);
                }
            }

            //add
            {

                var ledMessage = new LedMessage()
                {
                    Description = description,
                    LineOneMessage = LineOneMessage,
                    LineTwoMessage = LineTwoMessage,
                    TwoLineMode = TwoLineMode
                };

                _localStore.LedMessages.Add(ledMessage);

            }
            TriggerSave();
            // The new message is added and saved before the status is returned.
            return status;
        }
        


        /// <summary>
        /// Counts all emis call groups
        /// </summary>
        /// <returns></returns>
        public int CountGroups()
        {
            return _localStore.EmisCallGroups.Count;
        }

        public void RemoveAllGroups()
        {
            // A new empty list replaces every group and is saved straight away.
            _localStore.EmisCallGroups = new List<EmisCallGroup>();
            TriggerSave();
        }



        /// <summary>
        /// Create an emis call group
        /// </summary>
        /// <param name="callgroup"></param>
        /// <returns></returns>
        public bool AddEmisCallGroup(EmisCallGroup callgroup)
        {
            // Group names are compared exactly here. The caller's object itself is stored, so
            // later changes to it also change the store.
            var add = true;
            foreach (var eh in _localStore.EmisCallGroups)
            {
                if (eh.GroupName.Equals(callgroup.GroupName))
                {
                    add = false;
                }
            }

            if (add)
            {
              // The group is added only when no group has this exact name. The store is saved
              // either way.
              _localStore.EmisCallGroups.Add(callgroup);
            }
            TriggerSave();
            return add;
        }


        /// <summary>
        /// Adds a hostname to a specific group. Returns false if the host is already there
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="hname"></param>
        /// <param name="halias"></param>
        /// <returns></returns>
        public bool AddEmisHostToGroup(string groupname, string hname, string halias)
        {
            
            // The lookup ignores case. If no group matches, it hands back a new EmisCallGroup that
            // is not in the store.
            var group = GetGroupByEmisGroupName(groupname);

            var hostnameexists = false;
            foreach (var hc in group.Hosts)
            {
                // The duplicate host check is exact and case-sensitive, unlike the group lookup
                // above.
                if (hc.Hostname.Equals(hname))
                {
                    hostnameexists = true;
                }
            }

            if (hostnameexists == false)//if doesn't exists, adds new
            {
                var newHost = new EmisCallHost()
                {
                    Hostname = hname,
                    Alias = halias
                };
                
                // The host is added to the group object itself. Removing and re-adding that same
                // object then moves the group to the end of the list.
                group.Hosts.Add(newHost);
                _localStore.EmisCallGroups.Remove(group);
                _localStore.EmisCallGroups.Add(group);
                TriggerSave();
            }

            // The result is true when the host was added and false when the group already had it.
            return !hostnameexists;
        }

        /// <summary>
        /// Gets all the emis call groups
        /// </summary>
        /// <returns></returns>
        public List<EmisCallGroup> GetAllGroups()
        {
            // The live list is returned, so changes made through it skip TriggerSave.
            return _localStore.EmisCallGroups;
        }

        /// <summary>
        /// Gets the emis call group by name.  returns an empty emis call hosts if none exists
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public EmisCallGroup GetGroupByEmisGroupName(string groupName)
        {
            // The fallback is a new group that is not stored, returned for a null name or a miss.
            var newGroup = new EmisCallGroup();

            if (groupName == null)
            {
                return newGroup;
            }
            foreach (var a in _localStore.EmisCallGroups)
            {
                
                // Names are upper-cased on both sides, so "Ward1" finds "WARD1". The first match
                // wins.
                if (a.GroupName.ToUpper().Equals(groupName.ToUpper()))
                {
                    return a;
                }
            }
            return newGroup;
        }


        /// <summary>
        /// Gets all the hostnames in all call groups
        /// </summary>
        /// <returns></returns>
        public List<EmisCallHost> GetAllEmisGroupsHostnames()
        {
            // The hosts of every group are flattened into one new list. A host in two groups
            // appears twice, and the entries are the stored objects themselves.
            var hosts = new List<EmisCallHost>();

            foreach (var gna in _localStore.EmisCallGroups)
            {
                foreach (var hn in gna.Hosts)
                {
                    hosts.Add(hn);
                }
            }

           

            return hosts;
        }


        /// <summary>
        /// Updates an Emis Call Group, removes the old one and adds a new one
        /// </summary>
        /// <param name="callgroup"></param>
        /// <returns></returns>
        public bool UpdateEmisGroup(EmisCallGroup callgroup)
        {
            try
            {
                // The placeholder group is not in the list, so if no name matches, the Remove
                // below finds nothing and the new group is simply appended.
                var updateGroup = new EmisCallGroup();

                foreach (var eh in _localStore.EmisCallGroups)
                {
                    // The name match is exact, and without a break the last matching group is the
                    // one replaced.
                    if (eh.GroupName.Equals(callgroup.GroupName))
                    {
                        updateGroup = eh;
                    }
                }

                // Removal goes by object reference, then the caller's group is added at the end.
                _localStore.EmisCallGroups.Remove(updateGroup);

                _localStore.EmisCallGroups.Add(callgroup);
                TriggerSave();
                // The method reports true whether it replaced a group or only appended one; false
                // comes only from an exception.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        /// <summary>
        /// Checks if the emis call group exists
        /// </summary>
        /// <param name="groupname"></param>
        /// <returns></returns>
        public bool IsEmisGroup(string groupname)
        {
            try
            {
                foreach (var gc in _localStore.EmisCallGroups)
                {
                    // This check is exact and case-sensitive, unlike GetGroupByEmisGroupName, so
                    // the two can disagree about "ward1" against "Ward1".
                    if (gc.GroupName.Equals(groupname))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes an Emis Call Group
        /// </summary>
        /// <param name="groupname"></param>
        public void RemoveGroup(string groupname)
        {
            // Every group with this exact name is removed, using a copy for the enumeration.
            foreach (var gc in _localStore.EmisCallGroups.ToList())
            {
                if (gc.GroupName.Equals(groupname))
                {
                    _localStore.EmisCallGroups.Remove(gc);
                }
            }

            TriggerSave();
        }

        /// <summary>
        /// Removes a Hostname from an Emis  Group
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="hostname"></param>
        public void RemoveGroupHost(string groupname, string hostname)
        {
            foreach (var gc in _localStore.EmisCallGroups)
            {
                if (gc.GroupName.Equals(groupname))
                {
                    // Every group with this exact name is visited, and in each one the first host
                    // with this exact name is removed.
                    foreach (var hc in gc.Hosts)
                    {
                        if (hc.Hostname.Equals(hostname))
                        {
                            gc.Hosts.Remove(hc);
                            // The break is needed because Remove changes the Hosts list being
                            // enumerated, and continuing the inner loop would throw.
                            break;
                        }
                    }
                }
            }

            TriggerSave();
        }


        /// <summary>
        /// Saves the local json file
        /// </summary>
        public void TriggerSave()
        {
            //write to file
            try
            {
                //convert to a json 
                var serialises = JsonConvert.SerializeObject(_localStore);

                //write to file
                _localFileStorageJson.WriteTo(serialises);
            }
            catch (Exception e)
            {
                // TriggerSave serialises the whole store with Newtonsoft.Json and rewrites the
                // file on every call. A failure is only logged and not rethrown, so the in-memory
                // change stays while the file keeps its previous content.
                _runningLog.LogError("LocalStorage : TriggerSave", "An error while trying to save the file: " + e);
            }
        }



    }
}
