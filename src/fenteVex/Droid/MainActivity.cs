/*
 * Android entry activity: sets up the dialog and popup libraries and Xamarin.Forms, loads the
 * shared App, then requests fine-location permission.
 */
using System;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;

using fenteVex;

using Xamarin.Forms;
using Acr.UserDialogs;

using Rg.Plugins.Popup;



namespace fenteVex.Droid
{
    /// <summary>
    /// Rotation and screen-size changes are handled in place, so the activity is not recreated and
    /// OnCreate does not rerun.
    /// </summary>
    [Activity(Label = "i-Drive® Config", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            UserDialogs.Init(this);

            // Set before base.OnCreate, which uses these layouts.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);
            
            Popup.Init(this, bundle);

            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());

            // Request code 17 comes back to the permission-result callback.
            try
            {
                //请求定位权限       
                    RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, 17);
              
            }
            catch ( Exception e)
            {
               
            }
        }
    }
}
