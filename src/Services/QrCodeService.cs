/*
 * Creates a company QR code image that encodes an environment-specific web URL, overlays a logo
 * when the logo file exists, keeps a copy on local disk, uploads it to cloud storage and returns
 * both URLs. GenerateLineLiffQrCodeAsync drives the flow: it builds the URL, renders the PNG bytes
 * and hands them to the upload method. The upload method first looks up the default company, then
 * writes the local file (deleting any older file of the same name), uploads under a qrcode/ prefix
 * and derives a public link from the current HTTP request. The entry method, the upload and the
 * disk write report caught exceptions tagged QrCode and rethrow them, while the deletion step
 * reports and returns false.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using Exceptionless;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using QRCoder;

namespace valdaRia.Core.Application.Services
{
    /// <summary>
    /// QrCode Service
    /// Creates company QR codes that open the LIFF URL
    /// </summary>
    public class QrCodeService : IQrCodeService
    {
        private readonly IConfiguration configuration;
        /// <summary>
        /// Used only to build the returned image link, so generating a code needs an active HTTP
        /// request.
        /// </summary>
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly AppSettings appSettings;
        private readonly IStorageProviderFactory storageProviderFactory;
        private readonly ICompanyRepository companyRepository;
        public QrCodeService(IConfiguration configuration, IHttpContextAccessor httpContextAccessor, IOptions<AppSettings> options,
            IStorageProviderFactory storageProviderFactory, ICompanyRepository companyRepository)
        {
            this.configuration = configuration;
            this.httpContextAccessor = httpContextAccessor;
            this.appSettings = options.Value;
            this.storageProviderFactory = storageProviderFactory;
            this.companyRepository = companyRepository;
        }

        /// <summary>
        /// Generates the LINE LIFF QR code of a company and uploads it
        /// </summary>
        /// <param name="companyGuid">Company Guid</param>
        /// <param name="companyCode">Company code</param>
        /// <param name="companyName">Company name</param>
        /// <returns></returns>
        public async Task<QrCodeResponseViewModel> GenerateLineLiffQrCodeAsync(Guid companyGuid, string defaultCompanyCode, string companyCode, string companyName)
        {
            // Each catch block reports the exception and rethrows it unchanged, so callers still
            // see the original failure; errors from the upload step are reported there and again
            // here.
            try
            {
                // A missing setting falls back to dev, which selects the dev base URL in
                // BuildLineLiffUrl.
                var environment = configuration["AppSettings:QRCodeEnvironment"] ?? "dev";
                var qrCodeUrl = BuildLineLiffUrl(companyGuid, companyCode, environment);

                // The logo is resolved against the process working directory; if the file is
                // absent, GenerateQrCodeImageBytes renders a plain code without error.
                var logoPath = Path.Combine(Directory.GetCurrentDirectory(), "Template", "valdaRiaQrLogo.png");                
                var qrCodeBytes = GenerateQrCodeImageBytes(qrCodeUrl, logoPath);

                // Order matters: the bytes must be final, logo included, before they are written
                // to disk and uploaded.
                var responseImageUrl = await SaveQrCodeImageToCloudFlareR2(qrCodeBytes, defaultCompanyCode, companyCode);

                return new QrCodeResponseViewModel()
                {
                    CompanyCode = companyCode,
                    CompanyName = companyName,
                    CompanyGuid = companyGuid,
                    QrCodeImage = responseImageUrl,
                    QrCodeUrl = qrCodeUrl
                };
            }
            catch (ArgumentException ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
            catch (InvalidOperationException ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
        }

        /// <summary>
        /// Builds the Liff url
        /// </summary>
        /// <param name="companyGuid"></param>
        /// <param name="companyCode"></param>
        /// <param name="environment"></param>
        /// <returns></returns>
        private static string BuildLineLiffUrl(Guid companyGuid, string companyCode, string environment)
        {
            // Matching is case-insensitive through ToLower: p, production or prod choose the
            // production host, t the uat host, and any other value, dev included, the dev host.
            var baseUrl = environment.ToLower() switch
            {
                "p" or "production" or "prod" => "https://lineliff.taxportal.example",
                "t" => "https://lineliff.uat.taxportal.example",
                _ => "https://lineliff.dev.taxportal.example"
            };

            // The Guid and code share one GuId query value, joined by a slash, e.g.
            // ?GuId=<guid>/ABC.
            return $"{baseUrl}?GuId={companyGuid}/{companyCode}";
        }

        /// <summary>
        /// Draws the decoded QR PNG onto a surface of the same size, paints the logo centred over
        /// it and re-encodes the result as PNG. An SVG logo keeps its aspect ratio, and a raster
        /// logo is stretched to the target square.
        /// </summary>
        private static byte[] AddLogoToQrCode(byte[] qrCodeBytes, string logoPath, int logoSizePercent)
        {
            using var ms = new MemoryStream(qrCodeBytes);
            using var qrBitmap = SkiaSharp.SKBitmap.Decode(ms);

            using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(qrBitmap.Width, qrBitmap.Height));
            var canvas = surface.Canvas;

            canvas.DrawBitmap(qrBitmap, 0, 0);

            if (Path.GetExtension(logoPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svg = new Svg.Skia.SKSvg();
                if (svg.Load(logoPath) is not null)
                {
                    // Example: a 500 px wide code at 32 percent gives a 160 px logo square, offset
                    // (500-160)/2 = 170 px from the left and top; integer division drops any
                    // fraction.
                    int logoTargetSize = (qrBitmap.Width * logoSizePercent) / 100;

                    int offsetX = (qrBitmap.Width - logoTargetSize) / 2;
                    int offsetY = (qrBitmap.Height - logoTargetSize) / 2;

                    var svgRect = svg.Picture.CullRect;

                    // The int size divided by the float width gives float division. Taking the
                    // smaller of the two scales keeps the whole SVG inside the square without
                    // distorting it.
                    float scaleX = logoTargetSize / svgRect.Width;
                    float scaleY = logoTargetSize / svgRect.Height;
                    float scale = Math.Min(scaleX, scaleY);

                    canvas.Save();
                    // Transform order: move the origin to the square's centre, scale, then shift
                    // by the picture's midpoint so the SVG's centre lands on the square's centre.
                    // Save and Restore keep this transform from affecting later drawing.
                    canvas.Translate(offsetX + logoTargetSize / 2, offsetY + logoTargetSize / 2);
                    canvas.Scale(scale);
                    canvas.Translate(-svgRect.MidX, -svgRect.MidY);
                    canvas.DrawPicture(svg.Picture);
                    canvas.Restore();
                }
            }
            else
            {
                using var logoStream = new FileStream(logoPath, FileMode.Open, FileAccess.Read);
                using var logoBitmap = SkiaSharp.SKBitmap.Decode(logoStream);

                // Same centring math as the SVG branch, but the destination rectangle forces the
                // bitmap into an exact square.
                int logoTargetSize = (qrBitmap.Width * logoSizePercent) / 100;
                int offsetX = (qrBitmap.Width - logoTargetSize) / 2;
                int offsetY = (qrBitmap.Height - logoTargetSize) / 2;

                var destRect = new SkiaSharp.SKRect(
                    offsetX,
                    offsetY,
                    offsetX + logoTargetSize,
                    offsetY + logoTargetSize
                );

                canvas.DrawBitmap(logoBitmap, destRect);
            }

            // The snapshot captures the composed canvas, code plus logo, for encoding.
            using var image = surface.Snapshot();
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }


        /// <summary>
        /// Generates the QrCode image, with an optional logo
        /// </summary>
        /// <param name="url"></param>
        /// <param name="logoPath"></param>
        /// <param name="logoSizePercent"></param>
        /// <returns></returns>
        private byte[] GenerateQrCodeImageBytes(string url, string? logoPath = null, int logoSizePercent = 32)
        {
            using QRCodeGenerator qrGenerator = new();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);

            using PngByteQRCode qrCode = new(qrCodeData);
            // Each QR module is drawn 20 pixels wide, so the image size, and with it the logo size
            // computed later, grows with the module count of the encoded URL.
            var imageBytes = qrCode.GetGraphic(20);

            // Needs both a non-empty path and an existing file; otherwise the plain code is
            // returned as is.
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            {
                imageBytes = AddLogoToQrCode(imageBytes, logoPath, logoSizePercent);
            }

            return imageBytes;
        }

        /// <summary>
        /// Saves the QrCode image to CloudFlare R2
        /// </summary>
        /// <param name="qrCodeBytes">Image bytes</param>
        /// <param name="companyCode">Company code</param>
        /// <returns>Image URL</returns>
        private async Task<string> SaveQrCodeImageToCloudFlareR2(byte[] qrCodeBytes, string defaultCompanyCode, string companyCode)
        {
            try
            {
                // The storage provider is created from the default company, so an unknown default
                // code aborts with an ArgumentException before anything is written.
                var defaultCompany = await companyRepository.GetByCompanyCode(defaultCompanyCode);
                if (defaultCompany == null)
                {
                    throw new ArgumentException($"Company with code {defaultCompanyCode} not found");
                }

                // Plain concatenation: default code ABC and company code X01 give ABCX01.png. The
                // same name is used for the disk file, the remote key and the returned link, so
                // regenerating for the same pair replaces the earlier image.
                var filename = defaultCompanyCode + companyCode + ".png";
                // The local copy is written before the upload; if the upload then fails, the disk
                // file stays.
                await SaveQrCodeImageToDisk(qrCodeBytes, filename);

                var filePath = $"qrcode/" + filename;

                var storageProvider = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(defaultCompany, "qrcode");

                await storageProvider.WriteAsync(filePath, qrCodeBytes);

                // The link always uses https with the current request host and path base, and
                // points at a CompanyQrCode route rather than at the storage key.
                var request = httpContextAccessor.HttpContext!.Request;
                var hostUrl = $"https://{request.Host}{request.PathBase}";
                return $"{hostUrl}/CompanyQrCode/{filename}";
            }
            catch (ArgumentException ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
            catch (HttpRequestException ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
            catch (TaskCanceledException ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
            catch (Exception ex)
            {
                ex.ToExceptionless().AddTags("QrCode").Submit();
                throw;
            }
        }

        /// <summary>
        /// Saves the QrCode image to the local disk
        /// </summary>
        /// <param name="qrCodeBytes">Image bytes</param>
        /// <param name="filename">File name</param>
        private async Task SaveQrCodeImageToDisk(byte[] qrCodeBytes, string filename)
        {
            try
            {                
                // Deletion is best effort: RemoveDuplicateQrCodeFile swallows its own IO errors,
                // and WriteAllBytesAsync creates or overwrites the file anyway.
                RemoveDuplicateQrCodeFile(filename);

                var webHostDirectory = Directory.GetCurrentDirectory();
                // Must match the folder in RemoveDuplicateQrCodeFile so the removal targets the
                // file written here.
                var directoryPath = Path.Combine(webHostDirectory, "UploadFiles", "CompanyQrCode");
                var filePath = Path.Combine(directoryPath, filename);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                
                await File.WriteAllBytesAsync(filePath, qrCodeBytes);
            }
            catch (UnauthorizedAccessException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                throw;
            }
            catch (IOException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                throw;
            }
        }

        /// <summary>
        /// Removes an existing QrCode image
        /// </summary>
        /// <param name="filename">File name</param>
        private bool RemoveDuplicateQrCodeFile(string filename)
        {
            try
            {
                var webRootDirectory = Directory.GetCurrentDirectory();
                var directoryPath = Path.Combine(webRootDirectory, "UploadFiles", "CompanyQrCode");
                var filePath = Path.Combine(directoryPath, filename);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // Returns true both when a file was deleted and when none existed; the caller
                // ignores the result.
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                return false;
            }
            catch (DirectoryNotFoundException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                return false;
            }
            catch (IOException ex)
            {
                ex.ToExceptionless()
                       .AddTags("QrCode")
                       .Submit();
                return false;
            }
        }
    }
}
