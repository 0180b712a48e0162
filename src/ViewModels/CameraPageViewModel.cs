/*
 * Drives a page where the user captures photos and at most one video for the current complaint,
 * deletes unsent items and sends them with a message. The message and media list live in
 * GlobalVariables.Reklamation, so the bound properties read and write that shared object rather
 * than fields of this class. Each navigation to the page calls syncServerData, which replaces the
 * list with the items already on the server, marked OnServer. New captures are appended with their
 * raw bytes. sync checks a status from ReklamationService, asks for confirmation, uploads under a
 * progress dialog, and on success clears the shared message and list and goes back.
 */
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.ObjectModel;
using System.IO;
using IXVANIA.Models;
using IXVANIA.Services;
using Xamarin.Forms;

namespace IXVANIA.ViewModels
{
    public class CameraPageViewModel : BindableBase, INavigationAware
    {
        private IPageDialogService _dialogService;
        private INavigationService _navigationService;
        private ReklamationService _reklamationService;
        private IUserDialogs _dialogs;

        public DelegateCommand TakePhoto { get; set; }
        public DelegateCommand TakeVideo { get; set; }
        public DelegateCommand Back { get; set; }
        public DelegateCommand Trash { get; set; }
        public DelegateCommand SendData { get; set; }

        /// <summary>
        /// The setter swaps the global collection without raising a change notification, so callers
        /// that need the view updated must raise it themselves.
        /// </summary>
        public ObservableCollection<ReklamationMedia> Images { get { return GlobalVariables.Reklamation.ReklamationMedia; } set { GlobalVariables.Reklamation.ReklamationMedia = value; } }

        public Vehicle SelectedVehicle { get { return GlobalVariables.SelectedVehicle; } }

        public string Title { get { return "Auf.Nr.: " + GlobalVariables.SelectedVehicle.OrderNr; } }

        /// <summary>
        /// Index into the shared media list that trash deletes at; takePhoto moves it to the newest
        /// item, but removals do not adjust it.
        /// </summary>
        public int SelectedImage { get; set; }

        public string Message { get { return GlobalVariables.Reklamation.Message; } set { GlobalVariables.Reklamation.Message = value; RaisePropertyChanged(nameof(Message)); } }

        /// <summary>
        /// True when no photo is waiting to be sent; videos and server items are ignored. Example:
        /// one server photo plus one new video gives zero unsent photos, so this returns true.
        /// </summary>
        public bool InfoTextVisible
        {
            get
            {
                var unsentPhotos = 0;
                foreach (var image in Images)
                {
                    if (!image.OnServer)
                    {
                        if (image.Type == "image")
                        {
                            unsentPhotos++;
                        }
                    }
                }
                if (unsentPhotos > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Visible only while at least one unsent photo exists, the inverse of InfoTextVisible.
        /// </summary>
        public bool TrashVisible { get { return !InfoTextVisible; } }

        /// <summary>
        /// Follows the same rule, so a lone unsent video does not enable sending.
        /// </summary>
        public bool SendButtonEnabled { get { return TrashVisible; } }

        public CameraPageViewModel(IPageDialogService dialogService, INavigationService navigationService, IUserDialogs dialogs)
        {
            _dialogService = dialogService;
            _navigationService = navigationService;
            // The service is created here instead of being injected, so every instance of this
            // view model has its own.
            _reklamationService = new ReklamationService();
            _dialogs = dialogs;

            TakePhoto = new DelegateCommand(takePhoto);
            TakeVideo = new DelegateCommand(takeVideo);
            Back = new DelegateCommand(back);
            Trash = new DelegateCommand(trash);
            SendData = new DelegateCommand(sync);
        }

        /// <summary>
        /// Runs as an async void command handler, so nothing awaits it and no exception is reported
        /// to the caller. Exceptions are caught only around the confirmation and upload; a failing
        /// status call or a failing SetReklamationStatus escapes this method.
        /// </summary>
        private async void sync()
        {
            // Any status other than 20 sends nothing and navigates with an absolute path,
            // replacing the navigation stack.
            if (await _reklamationService.GetReklamationStatus() != 20)
            {
                _navigationService.NavigateAsync("/MainMasterDetailPage");
                return;
            }
            bool success = false;
            var errors = 0;
            try
            {
                // Declining the confirmation returns without any further message.
                if (await _dialogService.DisplayAlertAsync("Reklamation senden", "Ihre Reklamationsdaten werden an net.casion übermittelt. Bitte beachten Sie, dass der Versand der Daten Ihr Datenvolumen verbraucht.", "Senden", "Abbrechen"))
                {
                    IProgressDialog progressBar = _dialogs.Loading("Reklamation senden");
                    try
                    {
                        // SyncData receives the loading dialog, presumably to update it, and the
                        // bound message text.
                        success = await _reklamationService.SyncData(progressBar, Message);
                    }
                    finally
                    {
                        // Runs in finally so the loading dialog closes even when SyncData throws;
                        // the exception then reaches the outer catch.
                        if (progressBar != null)
                        {
                            progressBar.Dispose();
                            progressBar = null;
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception)
            {
                // With errors set, success stays false, so only the file error is shown and the
                // connection message below is skipped.
                errors = 1;
            }
            if (errors == 1)
            {
                await _dialogService.DisplayAlertAsync("Fehler", "Eine oder mehrere Dateien konnten nicht versendet werden", "OK");
            }
            if (success)
            {
                // The shared message and list are reset so the next complaint starts empty. The
                // list is reset through the Images setter, which raises no notification; the page
                // is left right afterwards.
                await _reklamationService.SetReklamationStatus(3);
                Message = "";
                Images = new ObservableCollection<ReklamationMedia>();
                _navigationService.GoBackAsync();
            }
            else if (errors == 0)
            {
                // Reached when SyncData returns false without throwing.
                await _dialogService.DisplayAlertAsync("Fehler", "Beim Versand ist ein Fehler aufgetreten. Bitte überprüfen Sie Ihre Internetverbindung", "OK");
            }
        }

        /// <summary>
        /// Server items are never removed. An out-of-range SelectedImage makes the indexer throw;
        /// that is caught and treated as nothing to delete.
        /// </summary>
        private void trash()
        {
            try
            {
                if (GlobalVariables.Reklamation.ReklamationMedia[SelectedImage].OnServer)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            GlobalVariables.Reklamation.ReklamationMedia.RemoveAt(SelectedImage);
            RaisePropertyChanged(nameof(Images));
            // These flags are computed from the list, so they need explicit notifications after
            // every change; the same block follows each edit below.
            RaisePropertyChanged(nameof(InfoTextVisible));
            RaisePropertyChanged(nameof(TrashVisible));
            RaisePropertyChanged(nameof(SendButtonEnabled));
        }

        private void back()
        {
            _navigationService.GoBackAsync();
        }

        /// <summary>
        /// Allows one video per complaint, counting server videos as well. The two branches capture
        /// the same way; the first checks existing media before capturing.
        /// </summary>
        private async void takeVideo()
        {
            MediaFile video;
            if (GlobalVariables.Reklamation.ReklamationMedia.Count > 0)
            {
                int videos = 0;
                foreach (ReklamationMedia media in GlobalVariables.Reklamation.ReklamationMedia)
                {
                    if (media.Type == "video")
                    {
                        videos++;
                    }
                }
                if (videos > 0)
                {
                    await _dialogService.DisplayAlertAsync("Fehler", "Es ist nur eine Videoaufnahme pro Reklamationsfall möglich", "OK");
                }
                else
                {
                    // Requests a one-minute recording at medium quality; a null result means the
                    // user cancelled.
                    video = await Plugin.Media.CrossMedia.Current.TakeVideoAsync(new StoreVideoOptions
                    {
                        DesiredLength = new TimeSpan(0, 1, 0),
                        Quality = VideoQuality.Medium
                    });
                    if (video != null)
                    {
                        // The preview calls GetStream lazily whenever it loads, while the bytes
                        // come from a separate GetStream call that ReadFully disposes.
                        var source = Xamarin.Forms.ImageSource.FromStream(() => { return video.GetStream(); });
                        byte[] ba = ReadFully(video.GetStream());
                        // Integer division truncates to whole mebibytes, so only files of 51 MiB
                        // (53,477,376 bytes) or more are rejected. Example: 52,000,000 bytes gives
                        // 52,000,000 / 1024 = 50,781, then / 1024 = 49, which is accepted.
                        if (ba.Length / 1024 / 1024 > 50)
                        {
                            await _dialogService.DisplayAlertAsync("Fehler", "Das aufgenommene Video ist zu groß. Bitte reduzieren Sie die Aufnahmequalität oder die Aufnahmedauer", "OK");
                        }
                        else
                        {
                            // Unlike a photo, the new video is not made the selected item.
                            GlobalVariables.Reklamation.ReklamationMedia.Add(new ReklamationMedia
                            {
                                Source = source,
                                Binary = ba,
                                Type = "video"
                            });
                            RaisePropertyChanged(nameof(Images));
                            RaisePropertyChanged(nameof(InfoTextVisible));
                            RaisePropertyChanged(nameof(TrashVisible));
                            RaisePropertyChanged(nameof(SendButtonEnabled));
                        }
                    }
                }
            }
            else
            {
                // With an empty list no video can exist yet, so capture starts without the count.
                video = await Plugin.Media.CrossMedia.Current.TakeVideoAsync(new StoreVideoOptions
                {
                    DesiredLength = new TimeSpan(0, 1, 0),
                    Quality = VideoQuality.Medium
                });
                if (video != null)
                {
                    var source = Xamarin.Forms.ImageSource.FromStream(() => { return video.GetStream(); });
                    byte[] ba = ReadFully(video.GetStream());
                    if (ba.Length / 1024 / 1024 > 50)
                    {
                        await _dialogService.DisplayAlertAsync("Fehler", "Das aufgenommene Video ist zu groß. Bitte reduzieren Sie die Aufnahmequalität oder die Aufnahmedauer", "OK");
                    }
                    else
                    {
                        GlobalVariables.Reklamation.ReklamationMedia.Add(new ReklamationMedia
                        {
                            Source = source,
                            Binary = ba,
                            Type = "video"
                        });
                        RaisePropertyChanged(nameof(Images));
                        RaisePropertyChanged(nameof(InfoTextVisible));
                        RaisePropertyChanged(nameof(TrashVisible));
                        RaisePropertyChanged(nameof(SendButtonEnabled));
                    }
                }
            }
        }

        private async void takePhoto()
        {
            // The wrapper is created before capture so its ID can name the stored file.
            ReklamationMedia photoWrapper = new ReklamationMedia
            {
                Type = "image"
            };
            // Options are a 100 percent custom size, compression quality 50, rotation applied, no
            // album copy and no metadata. A null result, such as a cancelled capture, leaves
            // everything unchanged.
            var photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                RotateImage = true,
                SaveToAlbum = false,
                Name = photoWrapper.ID + ".jpg",
                PhotoSize = PhotoSize.Custom,
                CustomPhotoSize = 100,
                CompressionQuality = 50,
                SaveMetaData = false
            });
            if (photo != null)
            {
                var source = ImageSource.FromStream(() => { return photo.GetStream(); });
                byte[] ba = ReadFully(photo.GetStream());
                photoWrapper.Source = source;
                photoWrapper.Binary = ba;
                GlobalVariables.Reklamation.ReklamationMedia.Add(photoWrapper);
                // The new photo becomes the selection, so Trash acts on it unless the user selects
                // another item.
                SelectedImage = GlobalVariables.Reklamation.ReklamationMedia.Count - 1;
                RaisePropertyChanged(nameof(Images));
                RaisePropertyChanged(nameof(InfoTextVisible));
                RaisePropertyChanged(nameof(TrashVisible));
                RaisePropertyChanged(nameof(SendButtonEnabled));
                RaisePropertyChanged(nameof(SelectedImage));
            }
        }

        /// <summary>
        /// Copies the whole stream into a byte array in 16 KB chunks; an empty stream yields an
        /// empty array. The input stream is disposed once read.
        /// </summary>
        public byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (input)
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                // ToArray copies only the bytes written, not the stream's spare capacity.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Called from OnNavigatedTo without being awaited, so the page shows an empty list until
        /// the server data arrives. Replacing the list drops any captures not yet sent, and Message
        /// is also cleared.
        /// </summary>
        private async void syncServerData()
        {
            Message = "";
            GlobalVariables.Reklamation.ReklamationMedia = new ObservableCollection<ReklamationMedia>();
            UploadData[] uploadData = await _reklamationService.GetReklamationData();
            foreach (UploadData ud in uploadData)
            {
                // Entries with a Length of zero get no item.
                if (ud.Length != 0)
                {
                    // A failure while building an entry is swallowed, and only that entry is
                    // skipped. Each Source lambda captures its own ud, so every preview reads its
                    // own Data. No Binary is set on these items.
                    try
                    {
                        // Server items keep their Type, so a server video counts in the one-video
                        // rule; OnServer keeps them out of the photo checks above. Images reads the
                        // collection assigned just above, so additions land in the new global list.
                        Images.Add(new ReklamationMedia
                        {
                            OnServer = true,
                            Type = ud.Type,
                            Source = ImageSource.FromStream(() => { return new MemoryStream(ud.Data); }),
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Notifications are raised once, after all additions.
            RaisePropertyChanged(nameof(Images));
            RaisePropertyChanged(nameof(InfoTextVisible));
            RaisePropertyChanged(nameof(TrashVisible));
            RaisePropertyChanged(nameof(SendButtonEnabled));
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // Runs on every arrival at the page, including returning from another page, so the
            // list is reloaded from the server each time.
            syncServerData();
        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {
        }
    }
}
