using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

using EvveVex.ApplicationHost.Properties;

using NuGet;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Describes an application that is hosted by the application host. Two definitions are equal
  /// when their names match, ignoring case.
  /// </summary>
  [Serializable]
  public class EvveVexApplication : IValidatableObject {

    private string _baseDirectory;

    /// <summary>
    /// The identifier used in the application's runtime URL.
    /// </summary>
    public Guid ID { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The application name; it is the key of the definition.
    /// </summary>
    [Required]
    [Display(Name = nameof(Resources.DisplayName_Name), ResourceType = typeof(Resources))]
    public string Name { get; set; }

    /// <summary>
    /// The ID of the package that holds the application.
    /// </summary>
    [Required]
    [Display(Name = nameof(Resources.DisplayName_PackageName), ResourceType = typeof(Resources))]
    public string PackageName { get; set; }

    /// <summary>
    /// The installed package version.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_PackageVersion), ResourceType = typeof(Resources))]
    public string PackageVersion { get; set; }

    /// <summary>
    /// The name of the repository that the package comes from.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_RepositoryName), ResourceType = typeof(Resources))]
    public string RepositoryName { get; set; }

    /// <summary>
    /// The folder the application is installed to; a relative path lies under the host's
    /// applications folder. When not set, the application name is used.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_BaseDirectory), ResourceType = typeof(Resources))]
    public string BaseDirectory {
      get { return string.IsNullOrWhiteSpace(_baseDirectory) ? Name : _baseDirectory; }
      set { _baseDirectory = value; }
    }

    /// <summary>
    /// Indicates if the application is started by the host.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_IsEnabled), ResourceType = typeof(Resources))]
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Indicates if the application is running. Filled in by the application manager; never
    /// taken from a submitted definition.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_IsRunning), ResourceType = typeof(Resources))]
    [field: NonSerialized]
    public bool IsRunning { get; set; }

    /// <summary>
    /// The runtime status of a running application, filled in by the application manager.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_RuntimeStatus), ResourceType = typeof(Resources))]
    [field: NonSerialized]
    public EvveVexApplicationRuntimeStatus RuntimeStatus { get; set; }

    /// <summary>
    /// Indicates if the latest package is installed whenever the application starts.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_AutoUpdate), ResourceType = typeof(Resources))]
    public bool AutoUpdate { get; set; }

    /// <summary>
    /// Asks for an update on the next start only.
    /// </summary>
    public bool UpdateOnce { get; set; }

    /// <summary>
    /// Indicates if pre-release packages may be installed.
    /// </summary>
    [Display(Name = nameof(Resources.DisplayName_AllowPreReleasePackages), ResourceType = typeof(Resources))]
    public bool AllowPreReleasePackages { get; set; }

    /// <summary>
    /// Indicates if the application is the App Store Connect application.
    /// </summary>
    public bool IsAppStoreApplication { get; set; }

    /// <summary>
    /// Indicates if the definition cannot be changed through the management interface.
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Creates a new <see cref="EvveVexApplication"/> object.
    /// </summary>
    public EvveVexApplication() { }

    /// <summary>
    /// Creates a copy of an <see cref="EvveVexApplication"/> object.
    /// </summary>
    /// <param name="other">
    ///   The definition to copy.
    /// </param>
    public EvveVexApplication(EvveVexApplication other) {
      ID = other.ID;
      Name = other.Name;
      PackageName = other.PackageName;
      PackageVersion = other.PackageVersion;
      RepositoryName = other.RepositoryName;
      _baseDirectory = other._baseDirectory;
      IsEnabled = other.IsEnabled;
      IsRunning = other.IsRunning;
      RuntimeStatus = other.RuntimeStatus;
      AutoUpdate = other.AutoUpdate;
      UpdateOnce = other.UpdateOnce;
      AllowPreReleasePackages = other.AllowPreReleasePackages;
      IsAppStoreApplication = other.IsAppStoreApplication;
      IsReadOnly = other.IsReadOnly;
    }

    /// <summary>
    /// Validates the definition.
    /// </summary>
    /// <param name="validateAllProperties">
    ///   <see langword="true"/> to check every validation attribute, or <see langword="false"/>
    ///   to check only the required ones. The package version is always checked.
    /// </param>
    /// <exception cref="ValidationException">
    ///   The definition is not valid.
    /// </exception>
    public void Validate(bool validateAllProperties = false) {
      Validator.ValidateObject(this, new ValidationContext(this), validateAllProperties);
    }

    /// <inheritdoc/>
    IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext) {
      if (!SemanticVersion.TryParse(PackageVersion, out _)) {
        yield return new ValidationResult(string.Format(CultureInfo.CurrentCulture, Resources.ApplicationHostEngine_PackageVersionIsInvalid, Name, PackageVersion), new[] { nameof(PackageVersion) });
      }
    }

    /// <summary>
    /// Gets the package version as a <see cref="SemanticVersion"/>.
    /// </summary>
    /// <returns>
    ///   The version, or <see langword="null"/> if <see cref="PackageVersion"/> is not valid.
    /// </returns>
    public SemanticVersion GetSemanticVersion() {
      return SemanticVersion.TryParse(PackageVersion, out var version) ? version : null;
    }

    /// <inheritdoc/>
    public override bool Equals(object obj) {
      return obj is EvveVexApplication other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc/>
    public override int GetHashCode() {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);
    }
  }
}
