/*
 * These tests run the built SyncModel.dll through the dotnet host as a child process, with
 * OSS_ROOT pointed at a bucket folder under a per-test temp directory. Both the bucket and CDN
 * URLs point at a python http.server that serves that bucket folder. Model and Static write the
 * input files (project folders, bucket objects, SyncData.json and a status file), then Static runs
 * the program and parses the status and result.json it leaves behind. StartServer must run before
 * any Static run so that port is set, and Dispose stops the server before deleting the directory.
 * The Dynamic tests never start a server, so their URLs carry port 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace SyncModel.Tests
{
    // Runs the built SyncModel.dll as a process, as its users do, on folders made in a temp
    // directory; Static runs talk to the README's stand-in HTTP server over the bucket folder.
    public class SyncModelTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own directory.
        /// The trailing slash lets every path below be formed by plain concatenation, as in root +
        /// "oss".
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("syncmodel-").FullName + "/";
        Process server;
        int port;

        public void Dispose()
        {
            if (server != null)
            {
                // WaitForExit after Kill makes sure the server has exited before the directory it
                // serves is deleted.
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(root, true);
        }

        void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(root + path));
            File.WriteAllText(root + path, text);
        }

        string Read(string path) => File.ReadAllText(root + path);

        (int code, string output) Run(string cdnPath, params string[] args)
        {
            // Prepend puts the dll path first, so the command becomes dotnet SyncModel.dll
            // followed by args.
            var start = new ProcessStartInfo("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, "SyncModel.dll")))
            {
                RedirectStandardOutput = true
            };
            start.Environment["OSS_ROOT"] = root + "oss";
            start.Environment["SYNCMODEL_BUCKET_URL"] = $"http://127.0.0.1:{port}/";
            // A cdnPath such as "missing/" gives a URL prefix under which no file exists, which
            // makes the program's obj/mtl downloads fail.
            start.Environment["SYNCMODEL_CDN_URL"] = $"http://127.0.0.1:{port}/{cdnPath}";
            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave the
            // child blocked while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        void StartServer()
        {
            Directory.CreateDirectory(root + "oss/model-bucket");
            // Listening on port 0 makes the OS choose a free port, which is read and then released
            // for python to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3",
                new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", root + "oss/model-bucket" })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Both redirected streams are drained asynchronously, so the server's request logging
            // cannot block on a full pipe.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // The loop connects until the server accepts. The filter catches failures only while i
            // < 100, so after about ten seconds of 100 ms waits the 101st SocketException escapes
            // and fails the test.
            for (int i = 0; ; i++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        // A model folder (with a subfolder), its blueprint, and an obj and mtl in the bucket.
        void Model(int userID, string name, bool blueprint = true, bool objects = true)
        {
            Write($"project/DataFactory/{userID}/{name}/{name}.fbx", "mesh " + name);
            Write($"project/DataFactory/{userID}/{name}/tex/{name}.png", "png " + name);
            if (blueprint)
                Write($"project/FurnitureBP/{name}.uasset", "bp " + name);
            if (objects)
            {
                // The obj names old.mtl as its material library, and a successful sync is expected
                // to rename it to the model's name (see the Chair.mtl checks).
                Write($"oss/model-bucket/domain/eHome/furniture/simpleObj-Mtl/{name}/{name}.obj", "mtllib old.mtl\nv 0 0 0\n");
                Write($"oss/model-bucket/domain/eHome/furniture/simpleObj-Mtl/{name}/old.mtl", "newmtl " + name + "\n");
            }
        }

        // Runs Static for a project whose SyncData.json is list (none when null); answers the
        // status as "state/msg" and result.json's msgs (null when it was not written).
        (string status, string msgs) Static(string project, string list, string cdnPath = "")
        {
            if (list != null)
                Write($"oss/model-bucket/domain/eHome/furniture/syncdata/{project}/SyncData.json", list);
            // The status starts with empty fields, so the name and state asserted afterwards can
            // only come from the program.
            Write(project + ".status", "{\"name\":\"\",\"state\":\"\",\"msg\":\"\"}");
            Run(cdnPath, "Static", root + "input/", root + "output/", root + "project/", project, root + project + ".status");
            var status = JsonNode.Parse(Read(project + ".status"));
            Assert.Equal(project, (string)status["name"]);
            string resultPath = $"output/{project}/result.json";
            // Empty msgs still add a slot, so ",,x" means the first two entries had empty
            // messages.
            string msgs = File.Exists(root + resultPath)
                ? string.Join(",", JsonNode.Parse(Read(resultPath))["syncDataResults"].AsArray().Select(r => (string)r["msg"]))
                : null;
            return (status["state"] + "/" + status["msg"], msgs);
        }

        string Uploaded(string project) => Read($"oss/model-bucket/domain/eHome/furniture/syncdata/{project}/result.json");

        [Fact]
        public void StaticSyncsListedModels()
        {
            StartServer();
            Model(1, "Chair");
            Model(2, "Table");
            Model(4, "NoBp", blueprint: false);
            Write("output/furnitureLibrary.txt", "{\"Data\":{\"Lamp\":\"9\",\"Chair\":\"5\"}}");

            // Of five entries, only Chair and Table pass all checks. ".." is rejected as a name,
            // Missing has no model folder, and NoBp has no blueprint, which gives allCount 5 and
            // doneCount 2.
            var (status, msgs) = Static("Demo", "[{\"Name\":\"Chair\",\"UserID\":1},{\"Name\":\"Table\",\"UserID\":2},"
                + "{\"Name\":\"..\",\"UserID\":3},{\"Name\":\"Missing\",\"UserID\":3},{\"Name\":\"NoBp\",\"UserID\":4}]");

            Assert.Equal("done/done", status);
            Assert.Equal(",,error invalid name,error none model,error none bp", msgs);
            var result = JsonNode.Parse(Read("output/Demo/result.json"));
            Assert.Equal(5, (int)result["allCount"]);
            Assert.Equal(2, (int)result["doneCount"]);
            // The local result.json and the copy uploaded to the bucket must match byte for byte.
            Assert.Equal(Read("output/Demo/result.json"), Uploaded("Demo"));
            Assert.Equal("newmtl Chair\n", Read("output/objmtl/Chair.mtl"));
            Assert.Equal("mtllib Chair.mtl", Read("output/objmtl/Chair.obj").Split('\n')[0]);
            Assert.Equal("png Chair", Read("output/model/1/Chair/tex/Chair.png"));
            Assert.Equal("mesh Table", Read("output/model/2/Table/Table.fbx"));
            Assert.Equal("bp Table", Read("output/furnitureBP/Table.uasset"));
            // NoBp's model folder exists in the project, but nothing of it is copied when its
            // blueprint is missing.
            Assert.False(Directory.Exists(root + "output/model/4"));
            var library = JsonNode.Parse(Read("output/furnitureLibrary.txt"))["Data"];
            // Chair's "5" is overwritten with its UserID "1", Table is added as "2", and the
            // unlisted Lamp keeps "9".
            Assert.Equal(("9", "1", "2"), ((string)library["Lamp"], (string)library["Chair"], (string)library["Table"]));
        }

        [Fact]
        public void StaticErrorPathsEndAsTheCodeSays()
        {
            StartServer();
            // Without the status path Static does nothing, and does not crash.
            Assert.Equal(0, Run("", "Static", root + "input/", root + "output/", root + "project/", "Short").code);
            // No SyncData.json exists in the bucket, so the download fails, and a null msgs shows
            // no result.json was written.
            Assert.Equal(("error/downloadfail -0", null), Static("NoList", null));
            Assert.Equal(("error/formatfail -0", null), Static("BadList", "not json"));

            Model(1, "Bare", objects: false);
            Assert.Equal(("done/done", "error none obj-mtl"), Static("NoObjects", "[{\"Name\":\"Bare\",\"UserID\":1}]"));

            Model(1, "Chair");
            Assert.Equal(("done/done", "error download obj-mtl"), Static("NoCdn", "[{\"Name\":\"Chair\",\"UserID\":1}]", "missing/"));
            // When the obj/mtl download fails, Chair's model folder is not copied either.
            Assert.False(Directory.Exists(root + "output/model/1/Chair"));

            // A directory sits where result.json would be uploaded, so File.Create in PutObject
            // throws. The empty list gives empty msgs and the state uploadfail -3.
            Directory.CreateDirectory(root + "oss/model-bucket/domain/eHome/furniture/syncdata/Locked/result.json");
            Assert.Equal(("error/uploadfail -3", ""), Static("Locked", "[]"));

            // No model passes the local checks, and result.json is still uploaded.
            Assert.Equal(("done/done", "error none model"), Static("Ghosts", "[{\"Name\":\"Ghost\",\"UserID\":1}]"));
            // Even with every entry failing locally, result.json still reaches the bucket with the
            // failure message.
            Assert.Contains("error none model", Uploaded("Ghosts"));
        }

        [Fact]
        public void DynamicCopiesModelAndBlueprint()
        {
            Model(7, "Sofa", objects: false);
            // This file must be gone after the run, which shows Dynamic clears the model's output
            // folder first.
            Write("output/Sofa/stale.txt", "old");
            // Dynamic takes the UserID, output, project folder and model name, and needs no HTTP
            // server.
            Run("", "Dynamic", "7", root + "output/", root + "project/", "Sofa");
            Assert.Equal("mesh Sofa", Read("output/Sofa/model/7/Sofa/Sofa.fbx"));
            Assert.Equal("png Sofa", Read("output/Sofa/model/7/Sofa/tex/Sofa.png"));
            Assert.Equal("bp Sofa", Read("output/Sofa/furnitureBP/Sofa.uasset"));
            Assert.False(File.Exists(root + "output/Sofa/stale.txt"));
        }

        [Fact]
        public void DynamicStopsWhenModelOrBlueprintIsMissing()
        {
            // A missing model is reported on stdout while the exit code stays 0, so tests check
            // the printed text instead.
            var (code, output) = Run("", "Dynamic", "7", root + "output/", root + "project/", "Ghost");
            Assert.Equal(0, code);
            Assert.Contains("Error!不存在该模型-", output);
            Assert.False(Directory.Exists(root + "output/Ghost/model"));

            Model(7, "NoBp", blueprint: false, objects: false);
            (code, output) = Run("", "Dynamic", "7", root + "output/", root + "project/", "NoBp");
            Assert.Equal(0, code);
            Assert.Contains("Error!不存在该模型蓝图-", output);
            Assert.False(Directory.Exists(root + "output/NoBp/model"));
        }
    }
}
