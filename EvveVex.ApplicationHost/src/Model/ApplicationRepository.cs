using System;
using System.Net.Http;
using NuGet;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Describes an application package repository.
  /// </summary>
  public class ApplicationRepository : EvveVex.Model.EvveVexHttpConnection {

    /// <summary>
    /// Controls whether the repository can be edited using the Management Console.
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Indicates whether the repository is visible in the Management Console.
    /// </summary>
    public bool IsVisible { get; set; }

    /// <summary>
    /// Indicates whether the repository contains packages on the local machine.
    /// </summary>
    public bool IsLocalRepository => this.Address is object && this.Address.IsAbsoluteUri && this.Address.IsFile;

    /// <summary>
    /// CTOR.
    /// </summary>
    public ApplicationRepository() : base() {
      // Scheme checking is off because repositories can be local file paths as well as HTTP
      // addresses; IsLocalRepository depends on file URIs being accepted.
      this.ValidateUriScheme = false;
      // New repositories default to visible so they show up in the console list.
      this.IsVisible = true;
    }

    /// <summary>
    /// CTOR.
    /// </summary>
    /// <param name="other"></param>
    public ApplicationRepository(ApplicationRepository other) : base(other) {
      // Defaults are set before the null check, so copying from null gives the same state as the
      // parameterless constructor.
      this.ValidateUriScheme = false;
      this.IsVisible = true;

      if (other is null) {
        return;
      }

      // Members are assigned here after the base constructor has run, so these values win over
      // whatever that constructor copied.
      this.Name = other.Name;
      this.Address = other.Address;
      this.Credentials = other.Credentials;
      this.Proxy = other.Proxy;
      this.IsReadOnly = other.IsReadOnly;
      this.IsVisible = other.IsVisible;
    }

    /// <summary>
    /// Creates a NuGet library <see cref="IHttpClient"/> instance.
    /// </summary>
    /// <returns></returns>
    internal IHttpClient GetNuGetHttpClient() {
      // The client is built from Address as it is now; changing Address later does not affect
      // clients already created.
      return new NuGet.RedirectedHttpClient(this.Address);
    }
  }
}
