using NuGet;

namespace EvveVex.ApplicationHost.Model {
  /// <summary>
  /// Describes an application package.
  /// </summary>
  public class ApplicationPackage {

    /// <summary>
    /// The name of the repository that contains the package.
    /// </summary>
    public string RepositoryName { get; set; }

    /// <summary>
    /// The package name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The package description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// The package version.
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// CTOR.
    /// </summary>
    public ApplicationPackage() { }

    /// <summary>
    /// CTOR.
    /// </summary>
    /// <param name="repositoryName"></param>
    /// <param name="package"></param>
    internal ApplicationPackage(string repositoryName, IPackage package) {
      // The package fields are copied from the NuGet package at construction, so later changes to
      // that package are not reflected here.
      this.RepositoryName = repositoryName;
      this.Name = package.Id;
      this.Description = package.Description;
      // The normalized string keeps version text consistent for the same NuGet version.
      this.Version = package.Version.ToNormalizedString();
    }
  }
}
