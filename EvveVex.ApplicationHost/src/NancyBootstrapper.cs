using Nancy;
using Nancy.Bootstrapper;
using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;

namespace EvveVex.ApplicationHost
{
    /// <summary>
    /// Configures Nancy for the admin web interface: CSRF tokens on, views rendered by Razor with
    /// the <see cref="RazorConfiguration"/>, and <c>ViewBag.AppStoreMode</c> set on every request.
    /// </summary>
    internal sealed class NancyBootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// The view engine; it keeps the compiled views for the life of the web host.
        /// </summary>
        private readonly IViewEngine _viewEngine = new RazorViewEngine(new RazorConfiguration());

        /// <inheritdoc />
        public override bool CsrfEnabled => true;

        /// <inheritdoc />
        public override IViewEngine ViewEngine => _viewEngine;

        /// <inheritdoc />
        public override void RequestStartup(NancyContext context)
        {
            // Every module and the layout read this flag.
            context.ViewBag.AppStoreMode = ApplicationHostUtility.AppStoreMode;
        }
    }
}
