/*
 * Exposes a group of features as a media player. The constructor copies the feature list and runs
 * the shared setup. It sets each transport flag by whether any feature offers that flag's control
 * code, then calls update before marking itself initialized. update derives the play state from a
 * status feature's text, and takes title, artist and album from features found by API number and
 * key or by name. Each transport request looks up the same codes as its flag and sends the found
 * control's value for the feature that owns it; isPlayer tests a feature list for any of these
 * codes.
 */
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomeSeerMediaPlayer
        :
        SOLNOTECMediaPlayerDevice, /* to build on SOLNOTEC driver */
        IHomeSeerDevice         /* to provide device access */
        {
			/* private members for passed data */
			private SOLNOTECHomeSeer _owner;
			private HomeSeerFeature _main;
			private List<HomeSeerFeature> _features;
			/* constructors */
			public HomeSeerMediaPlayer(SOLNOTECHomeSeer owner, HomeSeerFeature root, List<HomeSeerFeature> features, string name)
			{
				// ToList makes a new list, so later changes to the caller's list don't change
				// Features.
				Owner = owner; Features = features.ToList(); Main = root;
				/* establish and update common members */
				HomeSeerDevice.establish(this, owner, root, name);
				/* determine supported features */
				/* transport controls */
				hasPlay = this.control(new int[] { HomeSeerUse.Play }) != null;
				hasPause = this.control(new int[] { HomeSeerUse.Pause }) != null;
				hasStop = this.control(new int[] { HomeSeerUse.Stop }) != null;
				// Codes are tried in order across all features, so a code 31 on any feature wins
				// over an 8. setNext uses the same order, so the flag and the command agree.
				hasNext = this.control(new int[] { HomeSeerUse.Next, HomeSeerUse.Forward }) != null;	/* NEXT */
				hasPrevious = this.control(new int[] { HomeSeerUse.Previous, HomeSeerUse.Rewind }) != null;	/* PREVIOUS */
				// Set regardless of which transport flags were found.
				canControl = true;   /* supporting control in this driver */
				update();
				/* declare complete */
				isInitialized = true;
			}
			/* properties for values passed into instance */
			public string DeviceId => ID;
			public SOLNOTECHomeSeer Owner
			{
				get => _owner;
				private set => _owner = value;
			}
			public HomeSeerFeature Main
            {
				get => _main;
				private set => _main = value;
            }
			public List<HomeSeerFeature> Features
			{
				get => _features;
				private set => _features = value;
			}
			public SOLNOTECBaseDevice Device
			{
				get => this;
			}
			/* test for media player device */
			public static bool isPlayer(List<HomeSeerFeature> features)
            {
				/* loop candidates */
				return features.Any(feature => new int[] { HomeSeerUse.Play, HomeSeerUse.Pause, HomeSeerUse.Stop, HomeSeerUse.Forward, HomeSeerUse.Rewind, HomeSeerUse.Next, HomeSeerUse.Previous }.Any(controlCode => feature.control(controlCode) != null));
			}
			/* support for checking control code support */
			private Tuple<HomeSeerFeature, HomeSeerControl> control(int[] controls)
			{
				/* loop the specified control codes */
				foreach (var code in controls)
				{
					/* loop the feature candidates */
					foreach (var feature in Features)
					{
						/* get the control object */
						var control = feature.control(code);
						/* if control object returned */
						if (control != null)
						{
							/* return as pair object */
							return Tuple.Create(feature, control);
						}
						/* next feature */
					}
					/* next control */
				}
				/* no support indicated */
				return  null;
			}
			/* feature having first key match in ordered list */
			private HomeSeerFeature keyed(int apiNumber, string[] keys)
            {
				/* return first matching feature */
				return Features.FirstOrDefault(feature => feature.Api == apiNumber && keys.Any(key => feature.Key == key)) ?? 
					/* or first text match */
					Features.FirstOrDefault(feature => keys.Any(key => feature.named(key)));
			}
			/* update instance data from connected device */
			public void update()
			{
                onConsole?.Invoke($@"HomeSeer MediaPlayer::update for #{ID}");
                // The status comes from the feature keyed by API 1 and the status key, or else
                // from the first feature offering play, pause or stop. Lower-cased text containing
                // "play" means playing, text containing "pau" means paused, and anything else
                // means stopped; for example "Paused" gives paused and an empty status gives
                // stopped.
                try
                {   
					/* refresh availability */
					HomeSeerDevice.available(this, Owner);
					/* refresh last-seen timestamp */
					lastSeen = DateTime.Now;
					/* use feature 1 (STATUS) to determine stage and state */
					var status = (this.keyed(1, new string[] { HomeSeerFeature.cStatus }) ?? this.control(new int[] { HomeSeerUse.Play, HomeSeerUse.Pause, HomeSeerUse.Stop })?.Item1)?.Status ?? string.Empty;
					/* convert to lower case */
					var stageOrStatus = status.ToLowerInvariant();
					/* save play state */
					state = stageOrStatus.Contains("play") ? SOLNOTECMediaPlayerState.cMediaStatePlaying :
							stageOrStatus.Contains("pau") ? SOLNOTECMediaPlayerState.cMediaStatePaused : SOLNOTECMediaPlayerState.cMediaStateStopped;
                    /* acquire media content information - title/show/album */
                    title = this.keyed(10, new string[] { HomeSeerFeature.cAttributeTitle, HomeSeerFeature.cAttributeTrack, HomeSeerFeature.cAttributeNowPlaying })?.Status ?? string.Empty;
					// keyed first looks, in feature order, for a feature with the given API number
					// and one of the keys, and only then for any feature named by a key. A missing
					// feature gives an empty string.
					show = this.keyed(9, new string[] { HomeSeerFeature.cAttributeArtist })?.Status ?? string.Empty;
					// The media kind is unknown only when the player is stopped with an empty
					// title; otherwise it is music.
					album = this.keyed(8, new string[] { HomeSeerFeature.cAttributeAlbum })?.Status ?? string.Empty;
					/* set media type or not */
					kind = state == SOLNOTECMediaPlayerState.cMediaStateStopped && title == string.Empty ? SOLNOTECMediaKind.cMediaKindUnknown : SOLNOTECMediaKind.cMediaKindMusic;
                }
                catch (Exception ex)
                {
                    // Errors are reported and not rethrown.
                    onException?.Invoke($"HomeSeer MediaPlayer::update for #{ID}", ex);
                }
			}
			/* support for issuing control command for code */
			private void command(string command, int[] controls)
            {
				/* publish console */
				onConsole?.Invoke($@"HomeSeer MediaPlayer::{command} for #{ID}");
				/* find the required control */
				var find = control(controls);
				/* control found */
				if (find != null)
                {
					/* issue control command */
					Owner.command(this, find.Item1, find.Item2.Value);
                }
            }
			/* play transport control */
			public override void setPlay()
            {
                // When no feature offers code 5, nothing is sent; the other transport requests
                // behave the same way for their codes.
                command("setPlay", new int[] { HomeSeerUse.Play });
            }
			/* pause transport control */
			public override void setPause()
			{
				command("setPause", new int[] { HomeSeerUse.Pause });
			}
			/* stop transport control */
			public override void setStop()
			{
				command("setStop", new int[] { HomeSeerUse.Stop });
			}
			/* next track transport control */
			public override void setNext()
			{
				// Tries 31 before 8, the same order hasNext was set with.
				command("setNext", new int[] { HomeSeerUse.Next, HomeSeerUse.Forward });
			}
			/* previous track transport control */
			public override void setPrevious()
			{
				command("setPrevious", new int[] { HomeSeerUse.Previous, HomeSeerUse.Rewind });
			}
        }
}
