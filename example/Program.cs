// The Android host and no more: launches MainActivity on the Android stand-in (OnCreate, then OnStart
// and OnResume), delivers an intent whose data is the deep link given on the command line (if any), and
// runs the main looper until stopped. Ctrl+C pauses and stops the activity, then stops the looper.
//
//   dotnet run --project example [-- garretra://...]
using System;
using Android;
using Android.Content;
using GarreTra.AndroidOS;

var activity = await AndroidHost.LaunchAsync<MainActivity>(new Intent(Intent.ActionMain));

if (args.Length > 0)
{
    await AndroidHost.DeliverIntentAsync(activity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(args[0])));
}

Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    AndroidHost.StopAsync(activity).ContinueWith(_ => AndroidHost.QuitMainLooper());
};

AndroidHost.RunMainLooper();
