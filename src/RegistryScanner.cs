using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Util;
namespace Alvolia
{
    [Serializable]
    public abstract class RegistryScanner : Scanner
    {
        protected List<String> Keys;
        public Int32 No;
        public List<LocalRecords> Records = new List<LocalRecords>();
        private readonly List<LocalRecords> _rezultati;
        public readonly String BaseRegKey = String.Empty;
        public readonly String SubRegKey = String.Empty;
        string RegKeyPath
        {
            get
            {
                // Both parts set gives a combined path, only the base gives the base, otherwise
                // the path is empty.
                if (!String.IsNullOrEmpty(BaseRegKey) && !String.IsNullOrEmpty(SubRegKey))
                    return String.Format(q.cs(-6875715 ), BaseRegKey, SubRegKey);
                if (!String.IsNullOrEmpty(BaseRegKey))
                    return BaseRegKey;
                return String.Empty;
            }
        }
        protected RegistryScanner()
        {
            EventOnEvery = 1;
        }
        public override bool Analyse()
        {
            base.Analyse();
            // Each run starts from empty so repeated analyses do not accumulate duplicates.
            Records.Clear();
            No = 0;
            foreach (var key in Keys)
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    // Keys missing under the current user are skipped, both here and in Delete.
                    if (registryKey == null) continue;
                    String[] valueNames = registryKey.GetValueNames();
                    foreach (String valueName in valueNames)
                    {
                        if (!ExcludedList.Contains(valueName))
                        {
                            No++;
                            // The scanner's ToString, its key path, becomes the owner name of
                            // every record.
                            LocalRecords rekord = new LocalRecords(ToString(), String.Format(q.cs(-6875715 ), registryKey, valueName));
                            Records.Add(rekord);
                            // A false return stops the scan at once, so Records keeps only what
                            // was found so far and the summary log line is skipped.
                            if (!OnItemCollected(No))
                                return false;
                        }
                    }
                }
            }
            Setup.Helper.WriteLog(String.Format(q.cs(-6875725 ), this, No));
            return true;
        }
        public override int Delete()
        {
            int count = 0;
            try
            {
                foreach (var key in Keys)
                {
                    // Opened writable because DeleteValue needs write access.
                    using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(key, true))
                    {
                        if (registryKey == null) continue;
                        String[] valueNames = registryKey.GetValueNames();
                        foreach (String valueName in valueNames)
                        {
                            if (ExcludedList.Contains(valueName)) continue; // Analyse skips these too
                            // Each value gets its own try so one failed deletion does not stop the
                            // rest; count includes only values actually removed.
                            try
                            {
                                registryKey.DeleteValue(valueName);
                                count++;
                            }
                            catch (Exception e)
                            {
                                Logger.Write(q.cs(-6875752), e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(q.cs(-6876045), e.Message);
            }
            // Count and Records are reset after every Delete, even when some values failed, so
            // later reads show zero until the next Analyse.
            No = 0;
            Records.Clear();
            return count;
        }
        public override int Count { get { return No; } }
        public override void Clear()
        {
            base.Clear();
            No = 0;
        }
        public override String ToString()
        {
            return RegKeyPath;
        }
        public override List<LocalRecords> Rezultati { get { return Records; } }
    }
}
