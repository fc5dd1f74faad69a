// Stand-in for the App Store's package feed: a NuGet v2 (OData, Atom) feed of the .nupkg files in a folder,
// as far as NuGet.Core's DataServicePackageRepository uses it, optionally behind basic authentication.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AppStore {

  /// <summary>
  /// Serves the feed at whatever path the request is under: the feed root is the URL path up to the OData segment.
  /// </summary>
  internal class Feed {

    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
    private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

    /// <summary>
    /// The package properties served, with their types; nuspec elements of the same name fill the strings.
    /// </summary>
    private static readonly (string Name, Type Type)[] Schema = {
      ("Id", typeof(string)), ("Version", typeof(string)), ("NormalizedVersion", typeof(string)), ("Title", typeof(string)),
      ("Authors", typeof(string)), ("Owners", typeof(string)), ("Description", typeof(string)), ("Summary", typeof(string)),
      ("ReleaseNotes", typeof(string)), ("Tags", typeof(string)), ("Copyright", typeof(string)), ("Language", typeof(string)),
      ("ProjectUrl", typeof(string)), ("IconUrl", typeof(string)), ("LicenseUrl", typeof(string)), ("MinClientVersion", typeof(string)),
      ("RequireLicenseAcceptance", typeof(bool)), ("DevelopmentDependency", typeof(bool)), ("Dependencies", typeof(string)),
      ("PackageHash", typeof(string)), ("PackageHashAlgorithm", typeof(string)), ("PackageSize", typeof(long)),
      ("Published", typeof(DateTime)), ("LastUpdated", typeof(DateTime)), ("DownloadCount", typeof(int)),
      ("IsLatestVersion", typeof(bool)), ("IsAbsoluteLatestVersion", typeof(bool)), ("IsPrerelease", typeof(bool)), ("Listed", typeof(bool)),
    };

    private readonly string _folder, _user, _password;

    /// <summary>
    /// Creates the feed of the packages in <paramref name="folder"/>; a non-null user makes it require basic authentication.
    /// </summary>
    public Feed(string folder, string user, string password) {
      _folder = folder;
      _user = user;
      _password = password;
    }

    /// <summary>
    /// Answers a feed request: service document, Packages, FindPackagesById or a package download.
    /// </summary>
    public void Handle(HttpListenerRequest request, HttpListenerResponse response) {
      if (_user != null && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password))) {
        response.AddHeader("WWW-Authenticate", "Basic realm=\"App Store\"");
        Write(response, 401, "text/plain", "Authentication required.");
        return;
      }
      var segments = request.Url.AbsolutePath.TrimEnd('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
      var last = segments.Last();
      var op = segments.Length >= 3 && segments[segments.Length - 3] == "package" ? "package"
        : Regex.Match(last, @"^(Packages|FindPackagesById)(\(.*\))?$").Groups[1].Value;
      var rootSegments = op == "package" ? segments.Length - 3 : op == "" ? segments.Length : segments.Length - 1;
      var root = request.Url.GetLeftPart(UriPartial.Authority) + string.Join("/", request.Url.AbsolutePath.Split('/').Take(rootSegments)) + "/";
      if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD") {
        Write(response, 405, "text/plain", "Method not allowed.");
        return;
      }
      response.AddHeader("DataServiceVersion", "2.0;");
      var packages = ReadPackages();
      switch (op) {
        // A path whose last segment is not Packages, FindPackagesById or a package download gets
        // this service document, $metadata and Search() included, whereas a NuGet Gallery v2 feed
        // answers $metadata with the EDMX model and supports Search().
        case "":
          Write(response, 200, "application/xml; charset=utf-8", new XElement(XNamespace.Get("http://www.w3.org/2007/app") + "service",
            new XAttribute(XNamespace.Xml + "base", root), new XAttribute(XNamespace.Xmlns + "atom", Atom),
            new XElement(XNamespace.Get("http://www.w3.org/2007/app") + "workspace", new XElement(Atom + "title", "Default"),
              new XElement(XNamespace.Get("http://www.w3.org/2007/app") + "collection", new XAttribute("href", "Packages"),
                new XElement(Atom + "title", "Packages")))).ToString());
          return;
        case "package":
          var file = packages.FirstOrDefault(p => Matches(p, segments[segments.Length - 2], segments[segments.Length - 1]));
          if (file == null) {
            Write(response, 404, "text/plain", "No such package.");
            return;
          }
          response.ContentType = "application/zip";
          var bytes = File.ReadAllBytes((string) file["Path"]);
          response.ContentLength64 = bytes.Length;
          response.OutputStream.Write(bytes, 0, bytes.Length);
          return;
      }
      var key = Regex.Match(last, @"^Packages\(Id='((?:[^']|'')*)',Version='((?:[^']|'')*)'\)$");
      if (key.Success) {
        var entry = packages.FirstOrDefault(p => Matches(p, key.Groups[1].Value.Replace("''", "'"), key.Groups[2].Value.Replace("''", "'")));
        if (entry == null) {
          Write(response, 404, "text/plain", "No such package.");
          return;
        }
        Write(response, 200, "application/atom+xml; type=entry; charset=utf-8", Entry(entry, root, true).ToString());
        return;
      }
      if (last != "Packages()" && last != "FindPackagesById()") {
        Write(response, 404, "text/plain", "Not found.");
        return;
      }
      // NuGet.Core filters on one of the latest-version flags and orders by version, newest first.
      var query = request.QueryString;
      var filter = query["$filter"];
      // Only a bare IsLatestVersion or IsAbsoluteLatestVersion filter and "Version desc" ordering
      // are accepted and everything else gets a 400, whereas the gallery evaluates general OData
      // filter and orderby expressions.
      if (filter != null && filter != "IsLatestVersion" && filter != "IsAbsoluteLatestVersion" || query["$orderby"] != null && query["$orderby"] != "Version desc") {
        Write(response, 400, "text/plain", "Unsupported query: " + request.Url.Query);
        return;
      }
      IEnumerable<Dictionary<string, object>> result = packages.Where(p => filter == null || (bool) p[filter]);
      if (op == "FindPackagesById") {
        var id = Regex.Match(query["id"] ?? "", "^'(.*)'$").Groups[1].Value.Replace("''", "'");
        result = result.Where(p => string.Equals((string) p["Id"], id, StringComparison.OrdinalIgnoreCase));
      }
      if (query["$orderby"] != null) {
        result = result.OrderByDescending(p => (string) p["Version"], Comparer<string>.Create(CompareVersions));
      }
      // $top is applied, but $skip is ignored and no next link is written, so every match comes
      // back in one response; the gallery pages large results and adds a next link.
      if (query["$top"] != null) {
        result = result.Take(int.Parse(query["$top"], CultureInfo.InvariantCulture));
      }
      Write(response, 200, "application/atom+xml; type=feed; charset=utf-8", new XElement(Atom + "feed",
        new XAttribute(XNamespace.Xml + "base", root), new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
        new XElement(Atom + "id", root + last), new XElement(Atom + "title", new XAttribute("type", "text"), op),
        new XElement(Atom + "updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
        new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", op), new XAttribute("href", last)),
        result.Select(p => Entry(p, root, false))).ToString());
    }

    /// <summary>
    /// Writes a text response.
    /// </summary>
    internal static void Write(HttpListenerResponse response, int status, string contentType, string text) {
      var bytes = Encoding.UTF8.GetBytes(text);
      response.StatusCode = status;
      response.ContentType = contentType;
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Reads the properties of every .nupkg in the folder from its .nuspec, and marks the latest versions.
    /// </summary>
    private List<Dictionary<string, object>> ReadPackages() {
      var packages = new List<Dictionary<string, object>>();
      foreach (var path in Directory.GetFiles(_folder, "*.nupkg")) {
        XElement metadata;
        using (var zip = ZipFile.OpenRead(path)) {
          var nuspec = zip.Entries.First(e => !e.FullName.Contains("/") && e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
          using (var stream = nuspec.Open()) {
            metadata = XDocument.Load(stream).Root.Elements().First(e => e.Name.LocalName == "metadata");
          }
        }
        var p = Schema.ToDictionary(s => s.Name, s => (object) metadata.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(s.Name, StringComparison.OrdinalIgnoreCase))?.Value);
        var version = (string) p["Version"];
        byte[] bytes = File.ReadAllBytes(path), hash;
        using (var sha = SHA512.Create()) {
          hash = sha.ComputeHash(bytes);
        }
        var groups = metadata.Elements().Where(e => e.Name.LocalName == "dependencies").Elements().ToList();
        p["Dependencies"] = string.Join("|", groups.SelectMany(g => g.Name.LocalName == "group"
          ? (g.Elements().Any() ? g.Elements().Select(d => Dependency(d, g)) : new[] { "::" + (string) g.Attribute("targetFramework") })
          : new[] { Dependency(g, null) }));
        p["NormalizedVersion"] = Normalize(version);
        p["Title"] = p["Title"] ?? p["Id"];
        p["Owners"] = p["Owners"] ?? p["Authors"];
        p["RequireLicenseAcceptance"] = (string) p["RequireLicenseAcceptance"] == "true";
        p["DevelopmentDependency"] = (string) p["DevelopmentDependency"] == "true";
        p["MinClientVersion"] = (string) metadata.Attribute("minClientVersion");
        p["PackageHash"] = Convert.ToBase64String(hash);
        p["PackageHashAlgorithm"] = "SHA512";
        p["PackageSize"] = (long) bytes.Length;
        // Both dates come from the file's last write time, whereas the gallery records when each
        // package was published and edited.
        p["Published"] = p["LastUpdated"] = File.GetLastWriteTimeUtc(path);
        // Always 0 in this stub, unlike the gallery, which counts downloads.
        p["DownloadCount"] = 0;
        p["IsPrerelease"] = version.Split('+')[0].Contains("-");
        // Every package is listed in this stub, whereas the gallery can unlist a package and hide
        // it from listings.
        p["Listed"] = true;
        p["Path"] = path;
        packages.Add(p);
      }
      foreach (var p in packages) {
        var same = packages.Where(o => string.Equals((string) o["Id"], (string) p["Id"], StringComparison.OrdinalIgnoreCase)).ToList();
        p["IsAbsoluteLatestVersion"] = same.All(o => CompareVersions((string) o["Version"], (string) p["Version"]) <= 0);
        p["IsLatestVersion"] = !(bool) p["IsPrerelease"] && same.All(o => (bool) o["IsPrerelease"] || CompareVersions((string) o["Version"], (string) p["Version"]) <= 0);
      }
      return packages;
    }

    /// <summary>
    /// One dependency in the feed's "id:versionSpec:targetFramework" form.
    /// </summary>
    private static string Dependency(XElement dependency, XElement group) {
      return (string) dependency.Attribute("id") + ":" + (string) dependency.Attribute("version") + ":" + (string) group?.Attribute("targetFramework");
    }

    /// <summary>
    /// Whether a package has this id (any case) and this version (compared as versions).
    /// </summary>
    private static bool Matches(Dictionary<string, object> package, string id, string version) {
      return string.Equals((string) package["Id"], id, StringComparison.OrdinalIgnoreCase) && CompareVersions((string) package["Version"], version) == 0;
    }

    /// <summary>
    /// Splits a version such as "1.2-beta+build" into its number (padded to three parts) and its pre-release label.
    /// </summary>
    private static (Version Number, string Label) ParseVersion(string version) {
      var parts = version.Split('+')[0].Split(new[] { '-' }, 2);
      var number = Version.Parse(parts[0].Contains(".") ? parts[0] : parts[0] + ".0");
      return (new Version(number.Major, number.Minor, Math.Max(number.Build, 0), Math.Max(number.Revision, 0)), parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>
    /// Compares versions as NuGet 2 does: by number, then a release above any pre-release, then labels ignoring case.
    /// </summary>
    private static int CompareVersions(string a, string b) {
      var (x, y) = (ParseVersion(a), ParseVersion(b));
      var byNumber = x.Number.CompareTo(y.Number);
      return byNumber != 0 ? byNumber : x.Label == y.Label ? 0 : x.Label == "" ? 1 : y.Label == "" ? -1 : string.Compare(x.Label, y.Label, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The normalized version string, e.g. "1.0" -> "1.0.0".
    /// </summary>
    private static string Normalize(string version) {
      var (n, label) = ParseVersion(version);
      return n.ToString(n.Revision > 0 ? 4 : 3) + (label == "" ? "" : "-" + label);
    }

    /// <summary>
    /// One package as an Atom entry, its download link as the content source.
    /// </summary>
    private static XElement Entry(Dictionary<string, object> p, string root, bool standalone) {
      var key = $"Packages(Id='{((string) p["Id"]).Replace("'", "''")}',Version='{((string) p["Version"]).Replace("'", "''")}')";
      var updated = ((DateTime) p["LastUpdated"]).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
      return new XElement(Atom + "entry",
        standalone ? new object[] { new XAttribute(XNamespace.Xml + "base", root), new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M) } : null,
        new XElement(Atom + "id", root + key),
        new XElement(Atom + "category", new XAttribute("term", "NuGetGallery.V2FeedPackage"), new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
        new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", "V2FeedPackage"), new XAttribute("href", key)),
        new XElement(Atom + "title", new XAttribute("type", "text"), p["Id"]),
        new XElement(Atom + "summary", new XAttribute("type", "text"), p["Summary"]),
        new XElement(Atom + "updated", updated),
        new XElement(Atom + "author", new XElement(Atom + "name", p["Authors"])),
        new XElement(Atom + "content", new XAttribute("type", "application/zip"),
          new XAttribute("src", root + "package/" + Uri.EscapeDataString((string) p["Id"]) + "/" + Uri.EscapeDataString((string) p["Version"]))),
        new XElement(M + "properties", Schema.Select(s => new XElement(D + s.Name,
          s.Type != typeof(string) ? new XAttribute(M + "type", EdmType(s.Type)) : null,
          p[s.Name] == null ? new XAttribute(M + "null", "true") : null,
          p[s.Name] is DateTime t ? t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : p[s.Name] is bool b ? (b ? "true" : "false") : p[s.Name]))));
    }

    /// <summary>
    /// The EDM type name for a property type.
    /// </summary>
    private static string EdmType(Type type) {
      return type == typeof(bool) ? "Edm.Boolean" : type == typeof(int) ? "Edm.Int32" : type == typeof(long) ? "Edm.Int64" : type == typeof(DateTime) ? "Edm.DateTime" : "Edm.String";
    }
  }
}
