/*
 * Serves files from an assets folder over HTTP, using the first existing folder among four
 * candidate locations and mounting it under four URL prefixes. Register runs while the middleware
 * pipeline is built: one file provider is shared by four static-file middlewares, and the provider
 * is disposed when the application stops. CreateOptions supplies each mount's settings, including
 * the rule that keeps the manifest uncached while other files are cached for a day.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;

namespace Telrarix.Laser.Server.SCID
{
    internal static class SCIDAssets
    {
        private const string ManifestName = "AssetManifest.json";

        public static void Register(WebApplication app)
        {
            string assetsDirectory = Path.Combine(AppContext.BaseDirectory, "SCID", "Assets");
            // Candidates are tried in a fixed order: the base directory before the working
            // directory, and SCID/Assets before plain Assets. The first folder that exists wins.
            if (!Directory.Exists(assetsDirectory))
            {
                assetsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "SCID", "Assets");
            }
            if (!Directory.Exists(assetsDirectory))
            {
                assetsDirectory = Path.Combine(AppContext.BaseDirectory, "Assets");
            }
            if (!Directory.Exists(assetsDirectory))
            {
                assetsDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
            // When no candidate exists, nothing is registered or logged, and asset requests go on
            // to whatever handles them later in the pipeline.
            if (!Directory.Exists(assetsDirectory)) return;

            try
            {
                PhysicalFileProvider provider = new PhysicalFileProvider(assetsDirectory);
                app.Lifetime.ApplicationStopped.Register(provider.Dispose);
                // The root mount comes first, so a request for /assets/x.png is served from a real
                // assets subfolder if one exists, before the prefix mounts map it to x.png.
                app.UseStaticFiles(CreateOptions(provider, PathString.Empty));
                app.UseStaticFiles(CreateOptions(provider, "/assets"));
                app.UseStaticFiles(CreateOptions(provider, "/RemoteAssets"));
                app.UseStaticFiles(CreateOptions(provider, "/assets/RemoteAssets"));
                SCIDStart.Log("[SCID] Static assets registered from: " + assetsDirectory);
            }
            catch (Exception exception)
            {
                SCIDStart.Log("[SCID] Asset provider error: " + exception.Message);
            }
        }

        private static StaticFileOptions CreateOptions(IFileProvider provider, PathString requestPath)
        {
            return new StaticFileOptions
            {
                FileProvider = provider,
                RequestPath = requestPath,
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream",
                OnPrepareResponse = context =>
                {
                    var response = context.Context.Response;
                    response.Headers["X-Content-Type-Options"] = "nosniff";
                    // The manifest, matched by file name in any case, must be revalidated on every
                    // request. All other files may be cached for 86400 seconds, which is one day.
                    response.Headers.CacheControl = string.Equals(context.File.Name, ManifestName, StringComparison.OrdinalIgnoreCase) ? "no-cache" : "public, max-age=86400";
                }
            };
        }
    }
}
