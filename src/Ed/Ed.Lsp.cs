/*
 * Connects the editor to a language server over TCP and keeps the server in step with the
 * document. The connect method opens the socket, starts a background reader, and sends initialize
 * with id 1. It then waits for Receive to complete initializeResult before sending initialized and
 * didOpen. After that, every document change sends the whole text in a didChange with a higher
 * version. Read splits the incoming bytes into messages and hands each one to the UI thread, where
 * Receive answers server requests, logs server messages and replaces serverDiagnostics for this
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ed.Eto
{
	/// <summary>The editor as a client of a language server on a TCP port: JSON-RPC messages with Content-Length headers.</summary>
	public partial class Ed
	{
		Stream server;
		/// <summary>
		/// Set to 1 by didOpen and raised before each didChange, so the server sees versions 1, 2,
		/// 3 and so on.
		/// </summary>
		int documentVersion;
		/// <summary>
		/// A new instance is made for each connect. Receive completes it with the result of the
		/// response whose id is 1.
		/// </summary>
		TaskCompletionSource<JToken> initializeResult;
		/// <summary>
		/// Replaced as a whole by each publishDiagnostics for this file. ClearDiagnosticsAsync
		/// empties it, and Redraw paints it after the editor's own diagnostics.
		/// </summary>
		List<(string message, DiagnosticSeverity severity, int startLine, int startCol, int endLine, int endCol)> serverDiagnostics
			= new List<(string, DiagnosticSeverity, int, int, int, int)>();

		public async Task ConnectToLanguageServerAsync(int port, string languageId)
		{
			try
			{
				var client = new TcpClient();
				await client.ConnectAsync("localhost", port);
				server = client.GetStream();
				initializeResult = new TaskCompletionSource<JToken>();
				// The reader gets this connection's stream as a local copy, so it keeps reading
				// this stream even if a later connect replaces server.
				var stream = server;
				_ = Task.Run(() => Read(stream));
				// Id 1 is the id Receive checks to recognise the initialize response.
				Send("initialize", new { processId = Process.GetCurrentProcess().Id, rootUri = (string)null, capabilities = new { } }, 1);
				await initializeResult.Task;
				Send("initialized", new { });
				// The document URI is FileName as given, and Receive compares incoming
				// publishDiagnostics URIs against this same string.
				Send("textDocument/didOpen", new { textDocument = new { uri = FileName, languageId, version = documentVersion = 1, text = doc } });
			}
			catch (Exception e)
			{
				Log($"language server on port {port}: {e.Message}");
			}
		}

		void Send(string method, object parameters, int? id = null)
		{
			var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JToken.FromObject(parameters) };
			if (id != null)
				message["id"] = id;
			Write(message);
		}

		/// <summary>
		/// Content-Length counts the UTF-8 bytes of the body, not its characters. A body of "{}"
		/// goes out as "Content-Length: 2" followed by a blank line and then "{}". An IOException
		/// is logged, and that message is dropped.
		/// </summary>
		void Write(JObject message)
		{
			try
			{
				var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
				var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
				server.Write(header, 0, header.Length);
				server.Write(body, 0, body.Length);
			}
			catch (IOException e)
			{
				Log("language server: " + e.Message);
			}
		}

		/// <summary>
		/// Called by Edit after every real change, and does nothing until a connection exists. The
		/// full text is sent each time instead of ranges.
		/// </summary>
		void DocumentChanged()
		{
			if (server != null)
				Send("textDocument/didChange", new { textDocument = new { uri = FileName, version = ++documentVersion }, contentChanges = new[] { new { text = doc } } });
		}

		void Read(Stream stream)
		{
			try
			{
				while (true)
				{
					// Header lines are read until the blank line. Only Content-Length is used,
					// parsed from the text after its 15-character name, and int.Parse allows the
					// space that follows.
					int length = 0;
					for (string line; (line = ReadLine(stream)) != "";)
						if (line.StartsWith("Content-Length:"))
							length = int.Parse(line.Substring(15));
					var body = new byte[length];
					// Stream.Read may return fewer bytes than asked for, so the loop reads until
					// the body is full. A return of 0 means the connection closed and ends the
					// reader.
					for (int read = 0; read < length;)
						read += stream.Read(body, read, length - read) is int n && n > 0 ? n : throw new EndOfStreamException();
					var message = JObject.Parse(Encoding.UTF8.GetString(body));
					// Receive changes editor state and calls Redraw, so it runs on the UI thread,
					// in the order the messages arrived.
					Application.Instance.AsyncInvoke(() => Receive(message));
				}
			}
			catch (Exception e)
			{
				// Any failure, a closed connection included, ends the reading loop for good. The
				// cause is logged on the UI thread.
				Application.Instance.AsyncInvoke(() => Log("language server: " + e.Message));
			}
		}

		/// <summary>
		/// Header bytes are read one at a time as ASCII characters. A '\r' is dropped, so a line
		/// ending in "\r\n" or in "\n" ends the same way, and end of stream throws.
		/// </summary>
		static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			for (int b; (b = stream.ReadByte()) != '\n';)
				if (b < 0)
					throw new EndOfStreamException();
				else if (b != '\r')
					line.Append((char)b);
			return line.ToString();
		}

		void Receive(JObject message)
		{
			var method = (string)message["method"];
			var parameters = message["params"];
			// A message with no method and id 1 is the initialize response. Any other message with
			// an id gets an empty result, so the server is not left waiting on a request the
			// editor does not handle.
			if (method == null && (int?)message["id"] == 1)
				initializeResult.TrySetResult(message["result"]);
			else if (message["id"] != null)
				Write(new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = null });
			if (method == "window/logMessage" || method == "window/showMessage")
				Log((string)parameters["message"]);
			if (method != "textDocument/publishDiagnostics" || (string)parameters["uri"] != FileName)
				return;
			(int, int) Position(JToken p) => ((int)p["line"] + 1, (int)p["character"] + 1);
			serverDiagnostics = parameters["diagnostics"].Select(d =>
			{
				var (start, end) = (Position(d["range"]["start"]), Position(d["range"]["end"]));
				// LSP severities 1 to 4 are Error, Warning, Information and Hint. Subtracting one
				// lands on the same order in DiagnosticSeverity, so 2 becomes Warning, and a
				// missing severity is taken as 1, an error.
				return ((string)d["message"], (DiagnosticSeverity)((int?)d["severity"] ?? 1) - 1, start.Item1, start.Item2, end.Item1, end.Item2);
			}).ToList();
			Redraw();
		}
	}
}
