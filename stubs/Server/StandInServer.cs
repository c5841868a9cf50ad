// Stand-in for the app's back end (stubs/Server): the API under /api/apps/{appId}/ and the sample site under
// /site/, computed from the files in the data folder, re-read on each request; "{base}" in them becomes the
// request's scheme://host:port and "{base_https}" the https one.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public static class StandInServer
{
	record PushEntry (int Id, string Message, string Url, double DaysAgo);
	record Settings (bool SearchEnabled);

	// Starts on http://127.0.0.1:port and https://127.0.0.1:port+1 (self-signed certificate made here).
	// dataDir defaults to the data folder copied next to the assembly. Stop with `await app.DisposeAsync ()`.
	public static async Task<WebApplication> StartAsync (int port, string dataDir = null)
	{
		string data = Path.GetFullPath (dataDir ?? Path.Combine (AppContext.BaseDirectory, "data"));
		string site = Path.Combine (data, "site");
		var builder = WebApplication.CreateBuilder (new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
		builder.Logging.SetMinimumLevel (LogLevel.Warning);
		var cert = MakeCertificate ();
		builder.WebHost.ConfigureKestrel (k => {
			k.Listen (IPAddress.Loopback, port);
			k.Listen (IPAddress.Loopback, port + 1, l => l.UseHttps (cert));
		});
		var app = builder.Build ();

		string AppDir (int id) => Path.Combine (data, "apps", id.ToString (CultureInfo.InvariantCulture));
		string Read (HttpContext c, string file)
		{
			if (!File.Exists (file))
				return null;
			var r = c.Request;
			return File.ReadAllText (file).Replace ("{base_https}", "https://" + r.Host.Host + ":" + (port + 1))
				.Replace ("{base}", r.Scheme + "://" + r.Host);
		}
		IResult Api (int id, Func<string, IResult> answer) =>
			Directory.Exists (AppDir (id)) ? answer (AppDir (id)) : Results.NotFound ();

		app.MapGet ("/api/apps/{id:int}/appinfo", (HttpContext c, int id) => Api (id, dir =>
			Read (c, Path.Combine (dir, "appinfo.xml")) is string xml ? Results.Content (xml, "application/xml; charset=utf-8") : Results.NotFound ()));
		app.MapGet ("/api/apps/{id:int}/search/enabled", (HttpContext c, int id) => Api (id, dir => {
			var text = Read (c, Path.Combine (dir, "settings.json"));
			return Json (text != null && JsonSerializer.Deserialize<Settings> (text).SearchEnabled);
		}));
		app.MapGet ("/api/apps/{id:int}/search", (HttpContext c, int id, string q) => Api (id, dir =>
			Json (new { Url = c.Request.Scheme + "://" + c.Request.Host + "/site/search?q=" + Uri.EscapeDataString (q ?? "") })));
		app.MapGet ("/api/apps/{id:int}/tenants", (HttpContext c, int id) => Api (id, dir =>
			Results.Content (Read (c, Path.Combine (dir, "tenants.json")) ?? "[]", "application/json")));
		app.MapGet ("/api/apps/{id:int}/pushlog", (HttpContext c, int id, int? days) => Api (id, dir => {
			var all = JsonSerializer.Deserialize<PushEntry[]> (Read (c, Path.Combine (dir, "pushlog.json")) ?? "[]");
			var now = DateTime.UtcNow;
			return Json (all.Where (p => days == null || p.DaysAgo <= days).Select (p => new {
				p.Id, p.Message, p.Url,
				SentOn = now.AddDays (-p.DaysAgo).ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
			}));
		}));

		// The search page: links to the site's pages (footers left out) whose text holds the query, any case.
		app.MapGet ("/site/search", (HttpContext c, string q) => {
			q = q ?? "";
			var found = Directory.GetFiles (site, "*.html").OrderBy (f => f)
				.Where (f => !Path.GetFileName (f).StartsWith ("footer", StringComparison.Ordinal))
				.Select (f => (name: Path.GetFileName (f), html: Read (c, f)))
				.Where (p => q.Length > 0 && PlainText (p.html).Contains (q, StringComparison.OrdinalIgnoreCase))
				.Select (p => $"<li><a href=\"{c.Request.Scheme}://{c.Request.Host}/site/{p.name}\">{Title (p.html)}</a></li>\n")
				.ToList ();
			string enc = WebUtility.HtmlEncode (q);
			return Results.Content ($"<!DOCTYPE html>\n<html><head><title>Search: {enc}</title></head><body>\n<h1>Results for \"{enc}\"</h1>\n"
				+ (found.Count == 0 ? "<p>No pages found.</p>\n" : "<ul>\n" + string.Concat (found) + "</ul>\n") + "</body></html>\n",
				"text/html; charset=utf-8");
		});
		app.MapGet ("/site/{**path}", (HttpContext c, string path) => {
			string file = Path.GetFullPath (Path.Combine (site, path ?? ""));
			if (!file.StartsWith (site + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists (file))
				return Results.NotFound ();
			switch (Path.GetExtension (file).ToLowerInvariant ()) {
			case ".html": return Results.Content (Read (c, file), "text/html; charset=utf-8");
			case ".pdf": return Results.File (File.ReadAllBytes (file), "application/pdf", Path.GetFileName (file));
			case ".png": return Results.File (File.ReadAllBytes (file), "image/png");
			default: return Results.File (File.ReadAllBytes (file), "application/octet-stream");
			}
		});

		await app.StartAsync ();
		return app;
	}

	static IResult Json (object value) => Results.Content (JsonSerializer.Serialize (value), "application/json");

	static string Title (string html) =>
		WebUtility.HtmlEncode (WebUtility.HtmlDecode (Regex.Match (html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups [1].Value.Trim ()));

	static string PlainText (string html) =>
		WebUtility.HtmlDecode (Regex.Replace (Regex.Replace (html, "<(script|style).*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " "));

	static X509Certificate2 MakeCertificate ()
	{
		using var rsa = RSA.Create (2048);
		var request = new CertificateRequest ("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		var names = new SubjectAlternativeNameBuilder ();
		names.AddIpAddress (IPAddress.Loopback);
		names.AddDnsName ("localhost");
		request.CertificateExtensions.Add (names.Build ());
		using var cert = request.CreateSelfSigned (DateTimeOffset.UtcNow.AddDays (-1), DateTimeOffset.UtcNow.AddYears (1));
		return X509CertificateLoader.LoadPkcs12 (cert.Export (X509ContentType.Pfx), null);
	}
}
