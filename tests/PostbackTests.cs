/*
 * Tests the Postback4 component both over HTTP and in memory. ExampleHost is an xUnit class
 * fixture, so the example app is started once before the PageTests cases and stopped after them.
 * PageTests posts ob_post XML bodies to DataProcessing4.aspx and checks the plain results, the
 * pbext envelopes and server errors, which come back as client scripts that throw.
 * PostbackDataTests parses bodies from a MemoryStream with no server. DesignerTests resolves the
 * designer type named by the component's attribute.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace DrameTec.Postback4.Tests
{
	/// <summary>
	/// Starts the example web app the way the README does (example/run) and stops it with SIGTERM.
	/// </summary>
	public class ExampleHost : IDisposable
	{
		public const string Root = "http://127.0.0.1:8080/";
		private readonly Process _run;

		public ExampleHost()
		{
			// Goes up four directories from the test output directory to reach example/run, so a
			// change to the build output layout breaks this path.
			string run = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/run"));
			_run = Process.Start(new ProcessStartInfo(run) { UseShellExecute = false });
			// Polls Default.aspx once a second until the app answers.
			for (int i = 0; ; i++)
			{
				try
				{
					new WebClient().DownloadString(Root + "Default.aspx");
					return;
				}
				catch (WebException)
				{
					// Gives up on the 61st failure. Dispose is called by hand because a
					// constructor that throws leaves no fixture object for anyone to dispose.
					if (i == 60) { Dispose(); throw; }
					Thread.Sleep(1000);
				}
			}
		}

		public void Dispose()
		{
			// kill with only a pid sends SIGTERM, then run gets up to ten seconds to exit.
			Process.Start("kill", _run.Id.ToString()).WaitForExit();
			_run.WaitForExit(10000);
		}
	}

	public class PageTests : IClassFixture<ExampleHost>
	{
		/// <summary>
		/// Returns the client so callers can read the response headers after the upload.
		/// </summary>
		private static WebClient Post(string body, out string response)
		{
			WebClient client = new WebClient();
			client.Headers["OBPostReq"] = "true";
			client.Headers["Content-Type"] = "text/plain;charset=UTF-8";
			response = client.UploadString(ExampleHost.Root + "DataProcessing4.aspx", body);
			return client;
		}

		[Fact]
		public void ClientScriptFollowsTheControlsProperties()
		{
			WebClient client = new WebClient();
			string own = client.DownloadString(ExampleHost.Root + "DataProcessing4.aspx");
			// Asserts that DataProcessing4.aspx renders script that alerts errors and is served
			// with no-cache headers, while Default.aspx renders script that rethrows errors.
			Assert.Contains("var ob_post=new ob_post_Constructor();", own);
			Assert.Contains("s?s:\"DataProcessing4.aspx\"", own);
			Assert.Contains("catch(e){alert(e.name+\": \"+e.message);}", own);
			Assert.DoesNotContain("throw e;", own);
			Assert.Equal("no-cache", client.ResponseHeaders["Cache-Control"]);
			Assert.Contains("no-cache", client.ResponseHeaders["Pragma"]);

			string markup = new WebClient().DownloadString(ExampleHost.Root + "Default.aspx");
			Assert.Contains("catch(e){throw e;}", markup);
			Assert.DoesNotContain("alert(", markup);
		}

		[Fact]
		public void CallsThePageMethodWithConvertedParameters()
		{
			string response;
			// The parameters arrive as text, so "42" shows they were converted to numbers before
			// the division.
			Post("<ob_post eventname=\"Divide\"><param name=\"a\"><![CDATA[84]]></param><param name=\"b\"><![CDATA[2]]></param></ob_post>", out response);
			Assert.Equal("42", response);
		}

		[Fact]
		public void ExecAtClientSendsTheScriptWithTheData()
		{
			string response;
			WebClient client = Post("<ob_post eventname=\"Hello\"><param name=\"name\"><![CDATA[Ann]]></param></ob_post>", out response);
			Assert.Equal("text/xml", client.ResponseHeaders["Content-Type"]);
			// Script and data are each wrapped in CDATA inside one pbext element.
			Assert.Equal("<pbext><script><![CDATA[document.title = 'Hello, Ann';]]></script><data><![CDATA[Hello, Ann!]]></data></pbext>", response);
		}

		/// <summary>
		/// The cases are an unknown method, an empty value that is not an Int32, a division by
		/// zero, a negative pad width and a missing eventname. Contains is used because text may
		/// come before each message.
		/// </summary>
		[Theory]
		[InlineData("<ob_post eventname=\"Multiply\"></ob_post>", "ServerMethodNotImplemented", "Could not find a method named 'Multiply'.")]
		[InlineData("<ob_post eventname=\"Divide\"><param name=\"a\"><![CDATA[84]]></param><param name=\"b\"><![CDATA[]]></param></ob_post>", "InvalidCastException", " Parameter 'b' should be Int32.")]
		[InlineData("<ob_post eventname=\"Divide\"><param name=\"a\"><![CDATA[84]]></param><param name=\"b\"><![CDATA[0]]></param></ob_post>", "DivideByZeroException", "Attempted to divide by zero.")]
		[InlineData("<ob_post eventname=\"Pad\"><param name=\"text\"><![CDATA[a]]></param><param name=\"width\"><![CDATA[-1]]></param></ob_post>", "ArgumentOutOfRangeException", "\\nParameter name: totalWidth")]
		[InlineData("<ob_post><param name=\"a\"><![CDATA[84]]></param></ob_post>", "Exception", "Invalid Postback request!")]
		public void ErrorsComeBackAsClientErrors(string body, string name, string message)
		{
			string response;
			Post(body, out response);
			Assert.StartsWith("<pbext><script><![CDATA[var ob_pb_ex=new Error(\"", response);
			Assert.Contains(message + "\");ob_pb_ex.name=\"" + name + "\";throw ob_pb_ex;]]></script>", response);
		}
	}

	public class PostbackDataTests
	{
		private static PostbackData Parse(string body)
		{
			return new PostbackData(new MemoryStream(Encoding.UTF8.GetBytes(body)));
		}

		[Fact]
		public void ParsesEventAndValuesAndRefusesOtherBodies()
		{
			// b has no CDATA, so it is left out of Values, which is why Values holds one entry.
			// The XML declaration is accepted.
			PostbackData data = Parse("<?xml version='1.0'?><ob_post eventname=\"Divide\"><param name=\"a\"><![CDATA[84]]></param><param name=\"b\"></param></ob_post>");
			Assert.Equal("Divide", data.Event);
			Assert.Single(data.Values);
			Assert.Equal("84", data.Values["a"]);

			// A missing eventname and a body that is not XML both fail with the same plain
			// Exception.
			Assert.Equal("Invalid Postback request!", Assert.Throws<Exception>(() => Parse("<ob_post name=\"Divide\"></ob_post>")).Message);
			Assert.Equal("Invalid Postback request!", Assert.Throws<Exception>(() => Parse("a=84")).Message);
		}
	}

	public class DesignerTests
	{
		[Fact]
		public void Postback4NamesItsDesigner()
		{
			DesignerAttribute designer = (DesignerAttribute)TypeDescriptor.GetAttributes(typeof(Postback4))[typeof(DesignerAttribute)];
			// Passing true to GetType makes the test fail if the designer type cannot be loaded.
			Assert.Equal("DrameTec.Postback.Designer.PostbackDesigner", Type.GetType(designer.DesignerTypeName, true).FullName);
		}
	}
}
