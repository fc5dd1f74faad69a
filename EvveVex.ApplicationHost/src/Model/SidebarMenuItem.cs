using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.ApplicationHost.Model {

  /// <summary>
  /// Menu definition for the sidebar.
  /// </summary>
  public class SidebarMenuItem {

    /// <summary>
    /// The main menu item display name.
    /// </summary>
    public String Name { get; set; }

    /// <summary>
    /// The main menu item URL.
    /// </summary>
    public String Url { get; set; }

    /// <summary>
    /// The sidebar icon style.
    /// </summary>
    public String IconClass { get; set; }

    /// <summary>
    /// If true, the parent tree view will start expanded.
    /// </summary>
    public Boolean Active { get; set; }

    private IDictionary<string, SidebarMenuItem> _children = new Dictionary<string, SidebarMenuItem>();

    /// <summary>
    /// The child menu item definitions.
    /// </summary>
    public IDictionary<string, SidebarMenuItem> Children {
      get {
        return this._children;
      }
      set {
        // The setter copies the given dictionary, so later changes to the caller's dictionary do
        // not affect the menu. A null value throws ArgumentNullException.
        this._children = new Dictionary<string, SidebarMenuItem>(value);
      }
    }


    /// <summary>
    /// Gets the default menu items.
    /// </summary>
    /// <param name="active">
    ///   The menu item to set as active.
    /// </param>
    /// <returns>
    ///   The default menu items.
    /// </returns>
    public static IDictionary<String, SidebarMenuItem> GetDefaultMenuItems(string active = null) {
      var items = new List<SidebarMenuItem>();
      // The display name switches to "Status" in store mode, but the active key stays
      // "Applications" in both modes.
      items.Add(new SidebarMenuItem() {
        Name = ApplicationHostUtility.AppStoreMode ? "Status" : "Applications",
        Url = "~/applications",
        Active = String.Equals(active, "Applications", StringComparison.OrdinalIgnoreCase),
        IconClass = "fa-rocket"
      });
      if (!ApplicationHostUtility.AppStoreMode) {
        items.Add(new SidebarMenuItem() {
          Name = "Repositories",
          Url = "~/repositories",
          Active = String.Equals(active, "Repositories", StringComparison.OrdinalIgnoreCase),
          IconClass = "fa-cubes"
        });
      }
      if (ApplicationHostUtility.AppStoreMode) {
        items.Add(new SidebarMenuItem() {
          Name = "Settings",
          Url = "~/AppStore",
          Active = String.Equals(active, "App Store Connect", StringComparison.OrdinalIgnoreCase),
          IconClass = "fa-cogs"
        });
      }
      // Items are keyed by display name, so duplicate names would throw. Each mode yields exactly
      // two distinct entries, and callers look items up by display name, not by the active key.
      return items.ToDictionary(x => x.Name);
    }
  }
}
