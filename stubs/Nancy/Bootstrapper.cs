// Stand-in for Nancy.Bootstrapper and Nancy's view engine interface: only what this program's bootstrapper needs.
using Nancy.ViewEngines;

namespace Nancy.Bootstrapper {
    /// <summary>
    /// Configures how requests are served.
    /// </summary>
    public interface INancyBootstrapper {
        /// <summary>
        /// Whether the CSRF cookie is issued (see <c>Nancy.Security.Csrf.ValidateCsrfToken</c>).
        /// </summary>
        bool CsrfEnabled { get; }

        /// <summary>
        /// Renders the modules' views.
        /// </summary>
        IViewEngine ViewEngine { get; }

        /// <summary>
        /// Runs for each routed request before the module's handler, e.g. to set <see cref="NancyContext.ViewBag"/> values.
        /// </summary>
        void RequestStartup(NancyContext context);
    }

    /// <summary>
    /// A bootstrapper with CSRF off, no view engine and no per-request work; override what you need.
    /// </summary>
    public abstract class DefaultNancyBootstrapper : INancyBootstrapper {
        /// <inheritdoc />
        public virtual bool CsrfEnabled => false;

        /// <inheritdoc />
        public virtual IViewEngine ViewEngine => null;

        /// <inheritdoc />
        public virtual void RequestStartup(NancyContext context) { }
    }
}

namespace Nancy.ViewEngines {
    /// <summary>
    /// Renders views.
    /// </summary>
    public interface IViewEngine {
        /// <summary>
        /// Renders the view at <paramref name="viewPath"/> (relative to <c>Views/</c>, without extension) to HTML.
        /// </summary>
        string RenderView(string viewPath, object model, NancyContext context);
    }
}
