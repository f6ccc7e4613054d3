/*
 * Plain data classes that Newtonsoft.Json reads and writes for the sync tool: a status record
 * rewritten as a job moves on, one entry per model in the downloaded list, per-model outcomes
 * gathered into a counted collection, and a name-to-user map kept between runs.
 */
using System.Collections.Generic;

namespace SyncModel
{
    /// <summary>
    /// Read from the status file and written back whole at each stage, with state set to
    /// downloading, uploading, error or done.
    /// </summary>
    public class Status
    {
        public string name;
        public string state;
        public string msg;

        public Status(string n, string s, string m)
        {
            name = n;
            state = s;
            msg = m;
        }
    }

    /// <summary>
    /// One item of SyncData.json; Name and UserID select the source folder
    /// DataFactory/{UserID}/{Name}/ and the blueprint {Name}.uasset.
    /// </summary>
    public class SyncData
    {
        public string Name;
        public int UserID;
        public string Postfix;
        public string ObjAliPath;

        public SyncData(string n, int u, string p,string o)
        {
            Name = n;
            UserID = u;
            Postfix = p;
            ObjAliPath = o;
        }
    }



    /// <summary>
    /// The static sync sets done to true for every outcome; msg is empty on success and holds an
    /// error tag otherwise.
    /// </summary>
    public class SyncDataResult
    {
        public string name;
        public bool done;
        public string msg;


        public SyncDataResult(string n, bool d,string m)
        {
            name = n;
            done = d;
            msg = m;
        }

    }


    /// <summary>
    /// allCount is the length of the downloaded list, while doneCount counts only models that were
    /// fully copied.
    /// </summary>
    public class SyncDataResultCollection
    {
        public int allCount;
        public int doneCount;
        public List<SyncDataResult> syncDataResults;

        public SyncDataResultCollection(int allC, int doneC,List<SyncDataResult> resultCollections)
        {
            this.allCount = allC;
            this.doneCount = doneC;
            this.syncDataResults = resultCollections;
        }

        /// <summary>
        /// Starts with an empty list so results can be added straight away.
        /// </summary>
        public SyncDataResultCollection()
        {
            allCount = 0;
            doneCount = 0;
            syncDataResults = new List<SyncDataResult>();
        }
       
    }

    /// <summary>
    /// Maps model name to user ID as text; saved to furnitureLibrary.txt and reloaded on each
    /// static run, so entries build up across runs.
    /// </summary>
    public class SyncFurnitureLibrary
    {
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }

}
