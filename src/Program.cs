/*
 * Command-line tool that copies furniture models from a project tree into an output tree. In
 * Static mode it downloads a JSON list of models, checks each model's local folder and blueprint,
 * fetches its obj and mtl files from the CDN, copies everything out, and uploads a result.json to
 * OSS, rewriting a status file at each stage. In Dynamic mode it copies one model and its
 * blueprint with no network use. Main fills static path fields that both sync methods read, so
 * those fields must be set before either method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aliyun.OSS;
using Newtonsoft.Json;
using System.Net;
using System.Threading;

namespace SyncModel
{
    class Program
    {
        /// <summary>
        /// Credentials and region endpoint handed to the OssClient created in SyncStaticModel.
        /// </summary>
        public const string accessKeyId = "YOUR_ACCESS_KEY_ID";
        public const string accessKeySecret = "YOUR_ACCESS_KEY_SECRET";
        public const string endpoint = "oss-cn-shenzhen.aliyuncs.com";
        // The bucket's public address (SyncData.json) and the CDN address (obj/mtl), each a setting.
        static readonly string bucketUrl = Environment.GetEnvironmentVariable("SYNCMODEL_BUCKET_URL") ?? "https://model-bucket.oss.example/";
        static readonly string cdnUrl = Environment.GetEnvironmentVariable("SYNCMODEL_CDN_URL") ?? "https://models-cdn.example/";
        /// <summary>
        /// Created once, then reused for every listing and for the result upload.
        /// </summary>
        static OssClient client;


        /// <summary>
        /// Set by Main; every path is joined by plain concatenation, so each must end with a
        /// separator, for example outputPath "out/" gives "out/furnitureLibrary.txt".
        /// </summary>
        static string inputPath;
        static string statusPath;
        static string userID;
        static string outputPath;
        static string projectPath;
        static string projectName;


        /// <summary>
        /// Static needs six arguments: mode, inputPath, outputPath, projectPath, projectName,
        /// statusPath. Dynamic takes five: mode, userID, outputPath, projectPath, projectName.
        /// Fewer arguments or any other mode does nothing.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length >= 5)
            {
                String syncMode = args[0];
                if (syncMode.Equals("Static") && args.Length >= 6)
                {
                    inputPath = args[1];
                    outputPath = args[2];
                    projectPath = args[3];
                    projectName = args[4];
                    statusPath = args[5];
                    SyncStaticModel();
                }
                else if (syncMode.Equals("Dynamic"))
                {
                    userID = args[1];
                    outputPath = args[2];
                    projectPath = args[3];
                    projectName = args[4];
                    SyncDynamicModel();
                }
            }
        }



        public static void SyncStaticModel()
        {

            SyncFurnitureLibrary syncLibrary = null;
            // The library file sits directly in outputPath, outside the per-project folder, so the
            // delete below does not remove it.
            string strLibraryPath = outputPath+"furnitureLibrary.txt";
            if (!File.Exists(strLibraryPath))
            {
                syncLibrary =  new SyncFurnitureLibrary();
            }
            else
            {
                syncLibrary = JsonConvert.DeserializeObject<SyncFurnitureLibrary>(File.ReadAllText(strLibraryPath));
            }
            

            // The tick count makes the request URL different on every run.
            string dataUrl = string.Format("{2}domain/eHome/furniture/syncdata/{0}/SyncData.json?v={1}",projectName, DateTime.Now.Ticks, bucketUrl);
            string localPath = inputPath+projectName+".json";
            if (!Directory.Exists(inputPath))
            {
                Directory.CreateDirectory(inputPath);
            }
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }


            // Deleting and recreating empties the per-project folder, so no result.json from an
            // earlier run is left behind.
            if (!Directory.Exists(outputPath+projectName))
            {
                Directory.CreateDirectory(outputPath + projectName);
            }
            else
            {
                Directory.Delete(outputPath + projectName,true);
                Directory.CreateDirectory(outputPath + projectName);
            }
            



            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }

            // The status file must already exist and hold valid JSON; if it does not, the run
            // throws here before any status is written.
            Status m_statusCheck = JsonConvert.DeserializeObject<Status>(File.ReadAllText(statusPath));
            m_statusCheck.name = projectName;
            m_statusCheck.state = "downloading";
            m_statusCheck.msg = "";
            String statusJson = JsonConvert.SerializeObject(m_statusCheck);
            File.WriteAllText(statusPath, statusJson);

            /*******下载SyncData.json***********/
            bool result = DownloadFile(dataUrl, localPath);
            // A failed list download ends the run with status error before any model is touched.
            if(!result)
            {
                m_statusCheck.state = "error";
                m_statusCheck.msg = "downloadfail -0";
                statusJson = JsonConvert.SerializeObject(m_statusCheck);
                File.WriteAllText(statusPath, statusJson);
                Console.WriteLine(result);
                return;
            }


            SyncDataResultCollection syncDataResultCollection = new SyncDataResultCollection();

            /********解析json结果************/

            string json = File.ReadAllText(localPath);
            List<SyncData> syncData = new List<SyncData>();
            try
            {
                syncData = JsonConvert.DeserializeObject<List<SyncData>>(json);
            }
            catch (Exception ex)
            {
                m_statusCheck.state = "error";
                m_statusCheck.msg = "formatfail -0";
                statusJson = JsonConvert.SerializeObject(m_statusCheck);
                File.WriteAllText(statusPath, statusJson);
                Console.WriteLine("Error!Json"+ex.ToString());
                return;
            }
            // Counts every entry, including ones rejected later, so allCount minus doneCount is
            // the number of failures.
            syncDataResultCollection.allCount = syncData.Count;

            // The client is created before the loop, so the result upload has one even when no
            // model passes the local checks.
            if (client == null)
            {
                client = new OssClient(endpoint, accessKeyId, accessKeySecret);
            }

            // Each entry adds exactly one SyncDataResult: an error tag from the first failed check
            // (name, local folder, blueprint, cloud files) or an empty message at the end.
            for (int i=0;i<syncData.Count;i++)
            {
                // Name is joined into local paths and OSS keys, so names containing separators,
                // "." or ".." are rejected before use.
                if (!IsPlainName(syncData[i].Name))
                {
                    Console.WriteLine("Error!模型名称无效-{0}", syncData[i].Name);
                    syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name, true, "error invalid name"));
                    continue;
                }

                string localFile = String.Format("{0}DataFactory/{1}/{2}/",projectPath,syncData[i].UserID,syncData[i].Name);
                string outputFile = String.Format("{0}model/{1}/{2}/", outputPath, syncData[i].UserID, syncData[i].Name);
                
                /*******检查模型是否存在***********/
                if (!Directory.Exists(localFile))
                {
                    Console.WriteLine("Error!不存在该模型-{0}",localFile);
                    syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name, true,"error none model"));
                    continue;
                }

                /*******检查模型BP是否存在***********/
                string localBPFile = projectPath+ "FurnitureBP/"+ syncData[i].Name+ ".uasset";
                if (!File.Exists(localBPFile))
                {
                    Console.WriteLine("Error!不存在该模型蓝图-{0}", localBPFile);
                    syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name, true, "error none bp"));
                    continue;
                }

                /*********初始化文件夹**********/
                string outputBPFile = outputPath + "furnitureBP/";
                if (!Directory.Exists(outputBPFile))
                {
                    Directory.CreateDirectory(outputBPFile);
                }

                string outputObjFile = outputPath + "objmtl/";
                if (!Directory.Exists(outputObjFile))
                {
                    Directory.CreateDirectory(outputObjFile);
                }

                // Lists keys under the model's prefix in the bucket; only this single page of at
                // most 100 keys is read.
                ListObjectsRequest listRequest = new ListObjectsRequest("model-bucket");
                Console.WriteLine("domain/eHome/furniture/simpleObj-Mtl/" + syncData[i].Name + "/");
                listRequest.Prefix = "domain/eHome/furniture/simpleObj-Mtl/" + syncData[i].Name + "/";

                listRequest.Marker = "";
                listRequest.MaxKeys = 100;
                ObjectListing listing = client.ListObjects(listRequest);
                int objNum = 0;
                bool downloadMtlObjFlag = false;
                foreach (var summary in listing.ObjectSummaries)
                {
                    /*******下载官方Obj和mtl**********/
                    objNum++;
                    var ossKey = summary.Key;
                    // The local name is the last key segment, and any name ending in "mtl" becomes
                    // {Name}.mtl, so key ".../chair/abc.mtl" is saved as "chair.mtl".
                    string[] strs = ossKey.Split('/');
                    string fileName = strs[strs.Length - 1];
                    if (fileName.EndsWith("mtl"))
                    {
                        fileName = syncData[i].Name + ".mtl";
                    }
                    // A bad file name or failed download stops this model's loop and marks it
                    // failed; files already saved into objmtl stay there.
                    if(!IsPlainName(fileName) || !DownloadFile(cdnUrl+summary.Key+ "?m=" + DateTime.Now.Ticks, outputObjFile +fileName))
                    {
                        downloadMtlObjFlag = true;
                        break;
                    }
                    //替换mtl指向
                    if (summary.Key.Contains("obj"))
                    {
                        string[] objContent = File.ReadAllLines(outputObjFile + fileName);
                        for (int j=0;j<objContent.Length;j++)
                        {

                            if(objContent[j].Contains("mtllib"))
                            {
                                
                                objContent[j] = "mtllib "+syncData[i].Name+".mtl";
                            }
                        }
                        File.WriteAllLines(outputObjFile+fileName, objContent);
                    }
                }



                // Checked before objNum, because a failure after the first key still leaves objNum
                // at one or more.
                if (downloadMtlObjFlag)
                {
                    Console.WriteLine("Error!阿里云出错，下载错误{0}", syncData[i].Name);
                    syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name, true, "error download obj-mtl"));
                    continue;
                }

                // An empty listing means the model has no obj or mtl files in the bucket.
                if (objNum<1)
                {
                    Console.WriteLine("Error!云上不存在该模型Obj-{0}", syncData[i].Name);
                    syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name, true, "error none obj-mtl"));
                    continue;
                }

                // The source ends with a separator, so its contents go directly into outputFile
                // rather than into a named subfolder.
                CopyFolder(localFile, outputFile);
                
                // File.Copy without overwrite throws when the target exists, so the old blueprint
                // is removed first.
                if (File.Exists(outputBPFile + syncData[i].Name + ".uasset"))
                {
                    File.Delete(outputBPFile + syncData[i].Name + ".uasset");
                }
                
                File.Copy(localBPFile, outputBPFile + syncData[i].Name + ".uasset");
                
                // Only reached once every check and download has passed.
                syncDataResultCollection.doneCount++;

                // A later run with the same model name replaces the stored user ID.
                if (!syncLibrary.Data.ContainsKey(syncData[i].Name))
                {
                    syncLibrary.Data.Add(syncData[i].Name, syncData[i].UserID.ToString());
                }
                else
                {
                    syncLibrary.Data[syncData[i].Name] = syncData[i].UserID.ToString();
                }
                syncDataResultCollection.syncDataResults.Add(new SyncDataResult(syncData[i].Name,true, string.Empty));
                
            }

            

            m_statusCheck.state = "uploading";
            statusJson = JsonConvert.SerializeObject(m_statusCheck);
            File.WriteAllText(statusPath, statusJson);


            /*********记录处理的结果**********/
            string resultJson = JsonConvert.SerializeObject(syncDataResultCollection);
            // Written to disk first, because the upload below reads this file.
            File.WriteAllText(outputPath + projectName + "/result.json", resultJson);

            // The library file is only written once it holds at least one entry.
            if (syncLibrary.Data.Count > 0)
            {
                string libraryJson = JsonConvert.SerializeObject(syncLibrary);
                File.WriteAllText(strLibraryPath, libraryJson);
            }
            

            /*******上传结果*********/
            bool uploaded = false;
            int uploadCount = 0;
            string uploadPath = outputPath + projectName + "/result.json";
            String uploadFileName = "domain/eHome/furniture/syncdata/"+ projectName+"/result.json";
            // Up to three attempts; both a non-success status and an exception use one attempt and
            // pause 200 ms.
            while (uploadCount < 3 && uploaded == false)
            {
                uploadCount++;
                try
                {
                    // Reopened on each attempt so every upload reads from the start of the file.
                    using (var fileStream = File.Open(uploadPath, FileMode.Open))
                    {
                        var putObjectRequest = new PutObjectRequest("model-bucket", uploadFileName, fileStream);
                        var putResult = client.PutObject(putObjectRequest);
                        if (putResult.HttpStatusCode == HttpStatusCode.Created || putResult.HttpStatusCode == HttpStatusCode.OK || putResult.HttpStatusCode == HttpStatusCode.Accepted)
                        {

                            Console.WriteLine("阿里云上传: 成功");
                            uploaded = true;
                        }
                        else
                        {
                            Console.WriteLine("阿里云上传:失败uploadfail -1");
                            Thread.Sleep(200);
                            uploaded = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("阿里云上传:失败uploadfail -2:"+ex.ToString());
                    Thread.Sleep(200);
                    uploaded = false;
                }
            }

            // After three failed attempts the status ends as error and never reaches done.
            if (!uploaded)
            {
                m_statusCheck.state = "error";
                m_statusCheck.msg = "uploadfail -3";
                statusJson = JsonConvert.SerializeObject(m_statusCheck);
                File.WriteAllText(statusPath, statusJson);

                Console.WriteLine("阿里云上传:失败uploadfail -3");
                return;
            }

            // Done means the result was uploaded; models that failed are listed in result.json.
            m_statusCheck.state = "done";
            m_statusCheck.msg = "done";
            statusJson = JsonConvert.SerializeObject(m_statusCheck);
            File.WriteAllText(statusPath, statusJson);
        }

       
        /*********动态下载，仅复制模型到output文件夹中**************/
        public static void SyncDynamicModel()
        {
            // Copies one model, named by projectName, with no status file or upload; the
            // per-project folder is emptied as in static mode.
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            if (!Directory.Exists(outputPath + projectName))
            {
                Directory.CreateDirectory(outputPath + projectName);
            }
            else
            {
                Directory.Delete(outputPath + projectName, true);
                Directory.CreateDirectory(outputPath + projectName);
            }



            /*******检查模型是否存在***********/
            string localModelPath = projectPath + "DataFactory/"+userID+"/" + projectName+"/";
            // Output nests under the project folder, for example
            // out/{project}/model/{user}/{project}/, unlike the static layout.
            string outputModelPath = outputPath + projectName + "/model/"+userID+"/" + projectName + "/";
            // A missing folder or blueprint is printed and nothing is copied.
            if (!Directory.Exists(localModelPath))
            {
                Console.WriteLine("Error!不存在该模型-{0}", localModelPath);
                return;
            }

            /*******检查模型BP是否存在***********/
            string localBPFile = projectPath + "FurnitureBP/" + projectName + ".uasset";
            if (!File.Exists(localBPFile))
            {
                Console.WriteLine("Error!不存在该模型蓝图-{0}", localBPFile);
                return;
            }

       
            string outputBPFile = outputPath + projectName + "/furnitureBP/";
            if (!Directory.Exists(outputBPFile))
            {
                Directory.CreateDirectory(outputBPFile);
            }

       
            /***********复制模型*********/
            CopyFolder(localModelPath, outputModelPath);
            if (File.Exists(outputBPFile + projectName + ".uasset"))
            {
                File.Delete(outputBPFile + projectName + ".uasset");
            }
            File.Copy(localBPFile, outputBPFile + projectName + ".uasset");
        }





        /// <summary>
        /// Copies a folder tree, replacing existing files; any exception is printed and returns
        /// false, leaving already copied files in place.
        /// </summary>
        public static bool CopyFolder(string sourceFolder,string destFolder)
        {

            try
            {
                // With a trailing separator the file name is empty and destfolderdir equals
                // destFolder; in recursive calls the name is a real folder name, so each level
                // adds one folder.
                string folderName = Path.GetFileName(sourceFolder);

                string destfolderdir = Path.Combine(destFolder, folderName);

                string[] filenames = Directory.GetFileSystemEntries(sourceFolder);

                foreach (string file in filenames)
                {
                    // The subfolder is created before recursing, so empty source folders also
                    // appear in the copy.
                    if (Directory.Exists(file))
                    {
                        string currentdir = Path.Combine(destfolderdir, Path.GetFileName(file));
                        if (!Directory.Exists(currentdir))
                        {
                            Directory.CreateDirectory(currentdir);
                        }

                        CopyFolder(file, destfolderdir);
                    }

                    else
                    {
                        // Target folders are created only when a file lands in them.
                        string destFileName = Path.Combine(destfolderdir, Path.GetFileName(file));

                        if (!Directory.Exists(destfolderdir))
                        {
                            Directory.CreateDirectory(destfolderdir);
                        }


                        if (File.Exists(destFileName))
                        {
                            File.Delete(destFileName);
                        }

                        File.Copy(file, destFileName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// True only for non-empty names other than "." and ".." with no invalid file-name
        /// characters, so "chair" passes and "a/b" fails.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }


        /// <summary>
        /// Streams the response to the file in 2048-byte chunks with a 10-second timeout,
        /// truncating any existing file; any exception, including an error response from
        /// GetResponse, returns false and may leave a partial file.
        /// </summary>
        private static bool DownloadFile(String URL, String filename)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
                httpWebRequest.Timeout = 10000;
                
                using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using Stream responseStream = httpWebResponse.GetResponseStream();
                using Stream stream = new FileStream(filename, FileMode.Create);
                byte[] bArr = new byte[2048];

                int size = responseStream.Read(bArr, 0, bArr.Length);
                while (size > 0)
                {
                    stream.Write(bArr, 0, size);
                    size = responseStream.Read(bArr, 0, bArr.Length);
                }
                httpWebRequest.Abort();
                return true;

            }
            catch (Exception)
            {
                
                return false;
                
            }
        }


    }
}
