/*
 * Keeps announcement images in a local folder and builds the multipart body for an ask request.
 * AnnouncementImageCache resolves each image to a file name and reports it present only when that
 * file exists. EnsureAsync downloads only the missing images through the injected delegate, and
 * Save writes each one through a temporary file. AskRequestBuilder packs WAV audio, a JSON
 * context, optional JPEG images and flags into one form, and BackendConfig holds a base address.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
namespace Zendalin.Net
{
    public sealed class AnnouncementImageCache
    {
        private readonly string directory;
        private readonly Func<global::Zendalin.Core.Announcements.AnnouncementImage, CancellationToken, global::System.Threading.Tasks.Task<byte[]>> download;
        public AnnouncementImageCache(string directory, Func<global::Zendalin.Core.Announcements.AnnouncementImage, CancellationToken, global::System.Threading.Tasks.Task<byte[]>> download)
        {
            // A null directory falls back to Zendalin/announcements under the user's local
            // application data folder.
            this.directory = directory ?? global::System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), "Zendalin", "announcements");
            this.download = download;
        }

        public string Directory
        {
            get
            {
                return this.directory;
            }
        }

        /// <summary>
        /// Returns null in three cases: the image has no file name, the file is absent, or the
        /// existence check throws. Callers therefore read null as "not cached".
        /// </summary>
        public string LocalPath(global::Zendalin.Core.Announcements.AnnouncementImage image)
        {
            var fileName = global::Zendalin.Core.Announcements.AnnouncementImageFiles.FileName(image);
            if (fileName == null)
            {
                return null;
            }

            var filePath = global::System.IO.Path.Combine(this.directory, fileName);
            try
            {
                return global::System.IO.File.Exists(filePath) ? filePath : null;
            }
            catch (global::System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same existence check as LocalPath, so an announcement with no images counts as
        /// ready.
        /// </summary>
        public bool IsReady(global::Zendalin.Core.Announcements.Announcement item)
        {
            return item.Images.All(this.Exists);
        }

        /// <summary>
        /// Returns true only if every image was already cached or was downloaded and saved in this
        /// call. An image with no file name, or a failed download or save, sets the result to
        /// false, but the loop still tries the remaining images.
        /// </summary>
        public async global::System.Threading.Tasks.Task<bool> EnsureAsync(global::Zendalin.Core.Announcements.Announcement item, CancellationToken ct = default)
        {
            var allReady = true;
            foreach (var image in item.Images)
            {
                if (this.LocalPath(image) != null)
                {
                    continue;
                }

                var fileName = global::Zendalin.Core.Announcements.AnnouncementImageFiles.FileName(image);
                if (fileName == null)
                {
                    allReady = false;
                    continue;
                }

                try
                {
                    var data = await this.download(image, ct).ConfigureAwait(false);
                    this.Save(global::System.IO.Path.Combine(this.directory, fileName), data);
                }
                catch (global::System.OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (global::System.Exception)
                {
                    allReady = false;
                }
            }

            return allReady;
        }

        private void Save(string destination, byte[] data)
        {
            global::System.IO.Directory.CreateDirectory(this.directory);
            // The random suffix keeps concurrent writers apart: for "a.png" the temp file is
            // "a.png.", then 32 hex digits, then ".tmp". The move then replaces the destination as
            // one step, so readers never see a half-written image.
            var target = destination + "." + global::System.Guid.NewGuid().ToString("N") + ".tmp";
            global::System.IO.File.WriteAllBytes(target, data);
            try
            {
                global::System.IO.File.Move(target, destination, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is gone. This cleanup therefore only runs
                // when Move threw.
                if (global::System.IO.File.Exists(target))
                {
                    global::System.IO.File.Delete(target);
                }
            }
        }

        private bool Exists(global::Zendalin.Core.Announcements.AnnouncementImage image) => this.LocalPath(image) != null;
    }

    public sealed record AskImageParts
    {
        public byte[] ClipboardImage {get;init;}
        public byte[] ScreenContextImage {get;init;}
    }

    public static class AskRequestBuilder
    {
        public static (byte[] Body, string ContentType) Build(byte[] wav, int? durationMs, global::Zendalin.Core.Ask.AskContext context, AskImageParts images = null, bool forceScreen = false, bool canCaptureScreen = false)
        {
            var audio = global::Zendalin.Core.Audio.AudioUploadPart.FromWav(wav);
            var form = new MultipartFormBuilder(null);
            form.AddJson("context", context.ToJson());
            // A null, zero or negative duration leaves the field out entirely.
            if (durationMs.HasValue && durationMs > 0)
            {
                form.AddText("duration_ms", durationMs.Value.ToString());
            }

            form.AddFile("audio", audio.FileName, audio.ContentType, audio.Bytes);
            // Null or empty image arrays are skipped, so a caller can pass only the image it has.
            var clipboard = images?.ClipboardImage;
            if (clipboard != null && clipboard.Length > 0)
            {
                form.AddFile("clipboardImage", "clip.jpg", "image/jpeg", clipboard);
            }

            var screen = images?.ScreenContextImage;
            if (screen != null && screen.Length > 0)
            {
                form.AddFile("screenContextImage", "screen.jpg", "image/jpeg", screen);
            }

            // The flags are sent only when true. An absent field stands for false.
            if (forceScreen)
            {
                form.AddText("forceScreen", "true");
            }

            if (canCaptureScreen)
            {
                form.AddText("canCaptureScreen", "true");
            }

            return (form.Build(), form.ContentType);
        }
    }

    public sealed record BackendConfig(Uri BaseUrl)
    {
        public static BackendConfig Deployed { get; } = new BackendConfig(new Uri("https://api.service.example"));
    }
}
