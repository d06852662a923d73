// Stands in for the web server (IIS) that hosts the project's .asmx web services: serves a folder of ASP.NET
// services (../WebServices) on 127.0.0.1 through System.Web.Hosting.ApplicationHost and HttpListener.
// Usage: mono WebServiceHost.exe <port> [<site folder>]; the site folder defaults to the folder above this program's bin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebServiceHost
{
	class Program
	{
		static string site;
		static Host host;

		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			site = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			HttpListener listener = new HttpListener();
			// The listener answers on the loopback address only, so other machines cannot reach
			// the services. IIS answers on whatever addresses its site is bound to.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/", site, port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(context, port); });
			}
		}

		static Host GetHost(bool renew)
		{
			lock (typeof(Program))
			{
				if (host == null || renew)
					host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
				return host;
			}
		}

		static void Serve(HttpListenerContext context, int port)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			try
			{
				List<string> headers = new List<string>();
				foreach (string name in request.Headers.AllKeys)
				{
					headers.Add(name);
					headers.Add(request.Headers[name]);
				}
				byte[] body = new byte[0];
				if (request.HasEntityBody)
				{
					MemoryStream ms = new MemoryStream();
					request.InputStream.CopyTo(ms);
					body = ms.ToArray();
				}
				string path = request.Url.AbsolutePath, query = request.Url.Query.TrimStart('?');
				string remote = request.RemoteEndPoint.Address.ToString();
				Answer answer;
				try
				{
					answer = GetHost(false).Process(request.HttpMethod, path, query, headers.ToArray(), body, port, remote);
				}
				catch (AppDomainUnloadedException)
				{
					// ASP.NET unloads the application when its files change; start it again.
					answer = GetHost(true).Process(request.HttpMethod, path, query, headers.ToArray(), body, port, remote);
				}
				response.StatusCode = answer.Status;
				response.StatusDescription = answer.StatusText;
				for (int i = 0; i < answer.Headers.Length; i += 2)
				{
					string name = answer.Headers[i], value = answer.Headers[i + 1];
					if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
						response.ContentType = value;
					else if (!string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Keep-Alive", StringComparison.OrdinalIgnoreCase))
						response.AddHeader(name, value);
				}
				response.ContentLength64 = answer.Body.Length;
				response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
			}
			catch (Exception ex)
			{
				Console.WriteLine("{0} {1}: {2}", request.HttpMethod, request.Url, ex);
				try { response.StatusCode = 500; } catch { }
			}
			finally
			{
				response.Close();
			}
		}
	}

	/// <summary>What ASP.NET answered to one request.</summary>
	[Serializable]
	public class Answer
	{
		public int Status = 200;
		public string StatusText = "OK";
		public string[] Headers;
		public byte[] Body;
	}

	/// <summary>Lives in the ASP.NET application's domain and runs the requests there.</summary>
	public class Host : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public Answer Process(string method, string path, string query, string[] headers, byte[] body, int port, string remoteAddress)
		{
			WorkerRequest request = new WorkerRequest(method, path, query, headers, body, port, remoteAddress);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne();
			request.Answer.Headers = request.ResponseHeaders.ToArray();
			request.Answer.Body = request.ResponseBody.ToArray();
			return request.Answer;
		}
	}

	/// <summary>One request as ASP.NET sees it: method, headers (Content-Type, SOAPAction...), body and the listener's port.</summary>
	public class WorkerRequest : SimpleWorkerRequest
	{
		string method, path, query, remoteAddress;
		string[] headers;
		byte[] body;
		int port;
		public readonly Answer Answer = new Answer();
		public readonly List<string> ResponseHeaders = new List<string>();
		public readonly MemoryStream ResponseBody = new MemoryStream();
		public readonly ManualResetEvent Done = new ManualResetEvent(false);

		public WorkerRequest(string method, string path, string query, string[] headers, byte[] body, int port, string remoteAddress)
			: base(path.TrimStart('/'), query, TextWriter.Null)
		{
			this.method = method;
			this.path = path;
			this.query = query;
			this.headers = headers;
			this.body = body;
			this.port = port;
			this.remoteAddress = remoteAddress;
		}

		string Header(string name)
		{
			for (int i = 0; i < headers.Length; i += 2)
				if (string.Equals(headers[i], name, StringComparison.OrdinalIgnoreCase))
					return headers[i + 1];
			return null;
		}

		public override string GetHttpVerbName() { return method; }
		/// <summary>
		/// Every request is reported to ASP.NET as HTTP/1.0, whatever version the client sent. IIS
		/// passes on the request's own version.
		/// </summary>
		public override string GetHttpVersion() { return "HTTP/1.0"; }
		public override string GetUriPath() { return path; }
		public override string GetQueryString() { return query; }
		public override string GetRawUrl() { return string.IsNullOrEmpty(query) ? path : path + "?" + query; }
		public override int GetLocalPort() { return port; }
		public override string GetLocalAddress() { return "127.0.0.1"; }
		/// <summary>
		/// The server name and the local address are always the loopback address. Under IIS they
		/// come from the Host header and the bound address.
		/// </summary>
		public override string GetServerName() { return "127.0.0.1"; }
		public override string GetRemoteAddress() { return remoteAddress; }
		public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
		public override string GetUnknownRequestHeader(string name) { return Header(name); }

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> unknown = new List<string[]>();
			for (int i = 0; i < headers.Length; i += 2)
				if (GetKnownRequestHeaderIndex(headers[i]) < 0)
					unknown.Add(new string[] { headers[i], headers[i + 1] });
			return unknown.ToArray();
		}

		public override byte[] GetPreloadedEntityBody() { return body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public override void SendStatus(int statusCode, string statusDescription)
		{
			Answer.Status = statusCode;
			Answer.StatusText = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			ResponseHeaders.Add(name);
			ResponseHeaders.Add(value);
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			ResponseBody.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename))
			{
				file.Position = offset;
				byte[] data = new byte[length < 0 ? file.Length - offset : length];
				int read = file.Read(data, 0, data.Length);
				ResponseBody.Write(data, 0, read);
			}
		}

		public override void EndOfRequest()
		{
			Done.Set();
		}
	}
}
