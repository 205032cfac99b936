/*
 * Wraps the service's outbound HTTP: hash-verified file downloads that resume from a partial
 * temporary file, ETag-conditional XML fetches that must pass a trust check, and plain GET and
 * POST calls. Every request carries the same User-Agent and a proxy from GetSystemWebProxy. One
 * static switch, set through SetOutboundRule, blocks all four entry points: Download then returns
 * false and the others return null. Download and GetXmlString catch and log their own exceptions,
 * while GetAsync and PostAsync let them reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Metrics;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService
{
    public static class HttpHelper
    {
        /// <summary>
        /// A null version becomes "unknown", while an empty string leaves nothing after the slash.
        /// </summary>
        private static readonly string UserAgent = $"VantageService/{VentageSvcVersionDetector.GetVantageSvcVersion() ?? "unknown"}";
        /// <summary>
        /// Starts as true and is shared by every caller; after SetOutboundRule(false), all later
        /// requests are refused until it is set back.
        /// </summary>
        private static bool _outboundAllowed = true;

        public static void SetOutboundRule(bool allowed)
        {
            _outboundAllowed = allowed;
        }

        public static bool Download(string serverUrl, string savePath, string hash)
        {
            // Rejects a null or empty URL, a blank path or hash, or disabled outbound access
            // before touching the disk.
            if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrWhiteSpace(savePath) || !_outboundAllowed || string.IsNullOrWhiteSpace(hash))
            {
                return false;
            }

            try
            {
                FileInfo targetFile = new FileInfo(savePath);
                if(!SystemSecureFolder.CreateFolder(targetFile.DirectoryName))
                {
                    Logger.Error($"Fail to create secured path:{targetFile.DirectoryName}");
                    return false;
                }

                //if file exist and hash match, we capsule the download request
                if (targetFile.Exists)
                {
                    // A complete file that already matches the hash is reused without any network
                    // call; a mismatching one is deleted and fetched again.
                    if (CvHelper.CheckFileHash(targetFile.FullName, hash))
                    {
                        Logger.Trace($"File already downloaded:{targetFile.Name}");
                        return true;
                    }

                    File.Delete(targetFile.FullName);
                }

                //if a file without a hash with multi identity exist, it may cause the download failure, delete the outdated tmp file that shares the same name first
                DeleteResidualTemporaryFiles(savePath, hash);

                //do not expect to save to the same file,make a temporary file extended with a forehead of connecting :
                var tempSavePath = savePath + "." + hash;
                // The partial file name carries the expected hash, so an interrupted download of
                // the same content resumes. For example, savePath "C:\d\pkg.zip" with hash "ab12"
                // gives "C:\d\pkg.zip.ab12"; with 4096 bytes already there, from is 4096 and
                // WebClientEx requests the rest from that offset.
                long from = 0;
                if (File.Exists(tempSavePath))
                {
                    FileInfo tempFile = new FileInfo(tempSavePath);
                    from = tempFile.Length;
                }

                using (WebClientEx client = new WebClientEx(from))
                {
                    client.Headers.Add("User-Agent", UserAgent);
                    client.Proxy = GetSystemWebProxy();
                    // When a partial file exists, the response body is appended to it; otherwise
                    // DownloadFile writes a new one. Only the hash check below decides whether the
                    // combined file is kept.
                    if (File.Exists(tempSavePath))
                    {
                        using (var srcStream = client.OpenRead(serverUrl))
                        {
                            using (var tmpFile = new FileStream(tempSavePath, FileMode.Append, FileAccess.Write))
                            {
                                // ReSharper disable once PossibleNullReferenceException
                                srcStream.CopyTo(tmpFile);
                            }
                        }
                    }
                    else
                    {
                        client.DownloadFile(serverUrl, tempSavePath);
                    }
                }

                if (CvHelper.CheckFileHash(tempSavePath, hash))
                {
                    // The move happens only after the hash matches, so the final path never holds
                    // unverified content; an existing target was deleted above, as File.Move
                    // requires.
                    File.Move(tempSavePath, targetFile.FullName);
                    Logger.Trace($"File downloaded:{targetFile.Name}");
                    return true;
                }

                // A mismatching partial file is discarded, so the next attempt starts from zero.
                File.Delete(tempSavePath);
                Logger.Warn($"Download failed, hash is not correct:{targetFile.Name}");
            }
            catch (Exception e)
            {
                // On an exception the partial file is kept, so the next call with the same hash
                // resumes from its length.
                Logger.Error($"Download {serverUrl} error:{e.Message}");
                MetricsAgent.LogDownloadException(serverUrl, e.Message, e.GetType().ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns the fetched document's InnerXml. It returns null when outbound access is off,
        /// when the server answers 304 to If-None-Match, when the stream is missing, when the
        /// document is untrusted, or on any other error. lastEtag is sent when non-empty and is
        /// overwritten as soon as a response arrives, before the stream and trust checks, so an
        /// untrusted document still updates it. When GetResponse throws, lastEtag keeps its old
        /// value.
        /// </summary>
        public static string GetXmlString(string url, ref string lastEtag)
        {
            string xmlString = null;
            if (!_outboundAllowed)
            {
                return xmlString;
            }
            try
            {
                var request = WebRequest.CreateHttp(url);
                request.Method = "GET";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Proxy = GetSystemWebProxy();
                request.UserAgent = UserAgent;
                // A 304 to a conditional request is thrown by GetResponse and ends as null.
                if (!string.IsNullOrEmpty(lastEtag))
                {
                    request.Headers.Add(HttpRequestHeader.IfNoneMatch, lastEtag);
                }

                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    lastEtag = response.GetResponseHeader("ETag");
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            throw new NullReferenceException("the stream from internet is null");
                        }

                        // A null XmlResolver stops the loader from resolving external entities or
                        // DTDs; PreserveWhitespace keeps whitespace in the text that is checked
                        // and returned.
                        var doc = new XmlDocument {PreserveWhitespace = true, XmlResolver = null};
                        // Provide more rigor control about xxe attack protection: https://stackoverflow.com/questions/58981431/a-way-to-determine-if-an-xml-document-specifies-custom-xmlresolver-as-part-of-i
                        doc.Load(stream);
                        // An untrusted document is turned into an exception, so it ends in the
                        // same logged null result as a network failure.
                        if (!CvHelper.IsXmlStringTrusted(doc.InnerXml, out string reason))
                        {
                            Logger.Debug(reason);
                            throw new Exception("The document is not trusted");
                        }

                        xmlString = doc.InnerXml;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Exception while download " + url + ", " + e.Message);
            }

            return xmlString;
        }

        /// <summary>
        /// Sends a GET with the shared User-Agent plus any extra headers, and returns the response,
        /// or null when outbound access is off. A new handler and client are made per call and
        /// disposed once the response has arrived; errors are not caught here.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(
            string url,
            System.Collections.Generic.Dictionary<string, string> headers = null
        )  
        {
            if (!_outboundAllowed)
            {
                return null;
            }
            HttpResponseMessage httpResponse;

            using (HttpClientHandler httpClientHandler = new HttpClientHandler() { Proxy = GetSystemWebProxy() })
            {
                using (var client = new HttpClient(httpClientHandler))
                {
                    client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
                    if (headers != null)
                    {
                        foreach (System.Collections.Generic.KeyValuePair<string, string> item in headers)
                        {
                            client.DefaultRequestHeaders.Add(item.Key, item.Value);
                        }
                    }

                    httpResponse =  await client.GetAsync(new Uri(url)).ConfigureAwait(true);                    
                }
            }
            return httpResponse;
        }

        /// <summary>
        /// Same as GetAsync but posts content; callers must handle both a null result and thrown
        /// exceptions.
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsync(
            string url,
            HttpContent content,
            System.Collections.Generic.Dictionary<string, string> headers = null
        )
        {
            if (!_outboundAllowed)
            {
                return null;
            }
            HttpResponseMessage httpResponse;

            using (HttpClientHandler httpClientHandler = new HttpClientHandler() { Proxy = GetSystemWebProxy() })
            {
                using (var client = new HttpClient(httpClientHandler))
                {
                    client.DefaultRequestHeaders.Add("User-Agent", UserAgent);
                    if (headers != null)
                    {
                        foreach (System.Collections.Generic.KeyValuePair<string, string> item in headers)
                        {
                            client.DefaultRequestHeaders.Add(item.Key, item.Value);
                        }
                    }

                   httpResponse = await client.PostAsync(new Uri(url), content).ConfigureAwait(true);
                }
            }
            return httpResponse;
        }

        /// <summary>
        /// Deletes files in the target folder whose names are the target name plus a dot and any
        /// suffix other than the current hash. For example, for "pkg.zip" with hash "ab12" it
        /// removes "pkg.zip.old" but keeps "pkg.zip.ab12" and "pkg.zip" itself. A file that cannot
        /// be deleted is logged and skipped.
        /// </summary>
        private static void DeleteResidualTemporaryFiles(string targetFilePath, string hash)
        {
            string targetFolder = Path.GetDirectoryName(targetFilePath);
            string fileName = Path.GetFileName(targetFilePath);
            DirectoryInfo di = new DirectoryInfo(targetFolder);
            foreach (FileInfo fi in di.GetFiles())
            {
                if (fi.Name.IndexOf(fileName + ".") == 0)
                {
                    string suffix = fi.Name.Substring(fileName.Length + 1);
                    if (!hash.Equals(suffix))
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Delete temp file {fi.FullName} error:{ex.Message}");
                        }
                    }
                }
            }
        }

        //WebRequest.GetSystemWebProxy will get the interactive user config proxy
        //it might 
        //  be incorrect for service 
        //  raise unhandled exception if current user does not has the permission to read the config in Regsitry
        private static IWebProxy GetSystemWebProxy()
        {
            // The proxy settings are read while an ImpersonateHelper is alive; it is disposed as
            // soon as the lookup returns.
            using (new ImpersonateHelper())
            {
                return WebRequest.GetSystemWebProxy();
            }
        }
    }
}
