// Stand-in for Aliyun's OSS SDK, which the NuGet registry here does not serve. It holds only what
// SyncModel calls. Each bucket is a folder under the directory named by the environment variable
// OSS_ROOT, and an object's key is its file's path below that folder, with '/' separators.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Aliyun.OSS
{
    public class OssClient
    {
        // The endpoint and keys are kept as given; this stand-in checks none of them.
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
        }

        static string BucketFolder(string bucketName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("OSS_ROOT"), bucketName);
        }

        /// <summary>
        /// Keys that start with Prefix and sort after Marker, in ordinal order, at most MaxKeys of them.
        /// </summary>
        public ObjectListing ListObjects(ListObjectsRequest request)
        {
            string folder = BucketFolder(request.BucketName);
            string prefix = request.Prefix ?? "";
            string marker = request.Marker ?? "";
            var keys = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(key, marker) > 0)
                .OrderBy(key => key, StringComparer.Ordinal)
                .Take(request.MaxKeys ?? 100);
            return new ObjectListing { ObjectSummaries = keys.Select(key => new OssObjectSummary { Key = key }).ToList() };
        }

        /// <summary>
        /// Writes the request's stream to the key's file, creating its folders; a failed write throws.
        /// </summary>
        public PutObjectResult PutObject(PutObjectRequest request)
        {
            string file = Path.Combine(BucketFolder(request.BucketName), request.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var target = File.Create(file))
            {
                request.Content.CopyTo(target);
            }
            return new PutObjectResult { HttpStatusCode = HttpStatusCode.OK };
        }
    }

    public class ListObjectsRequest
    {
        public string BucketName { get; }
        public string Prefix { get; set; }
        public string Marker { get; set; }
        public int? MaxKeys { get; set; }

        public ListObjectsRequest(string bucketName)
        {
            BucketName = bucketName;
        }
    }

    public class ObjectListing
    {
        public IEnumerable<OssObjectSummary> ObjectSummaries { get; set; }
    }

    public class OssObjectSummary
    {
        public string Key { get; set; }
    }

    public class PutObjectRequest
    {
        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }

        public PutObjectRequest(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
        }
    }

    public class PutObjectResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }
    }
}
