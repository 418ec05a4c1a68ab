// Stand-in for the vendor data downloads that src/Services/Lookup fetches: the IEEE MAC address registry
// CSV (MacVendorUpdateService), the AppleDB device list and per-device files (AppleDbUpdateService,
// AppleDeviceLookupService) and the vendor model lists (VendorModelLookupService). It serves the files
// under the folder given with --root DIR at the same paths, with their Last-Modified dates (which the
// update checks compare); a missing file is a 404. Written from the callers in src/.
using Microsoft.Extensions.FileProviders;

var root = Path.GetFullPath(args[Array.IndexOf(args, "--root") + 1]);
var app = WebApplication.CreateBuilder(args).Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });
app.Run();
