using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Garvira.Launcher.Controls
{
	/// <summary>
	/// Fires a small motion on a tab header's glyph when the pointer arrives.
	///
	/// The glyph is the first visible Image in the header whose file name is in the
	/// table, its motion is a named preset matched to that file name, and its reference
	/// point is the glyph's centre.
	///
	/// A glyph without its own preset gets a plain scale pulse. With client-area
	/// animation turned off in the system, nothing moves.
	/// </summary>
	public static class HoverMotion
	{
		private static readonly Duration Short = TimeSpan.FromMilliseconds(380);
		private static readonly Duration Long = TimeSpan.FromMilliseconds(760);

		/// <summary>Glyph file names that get a motion. Hover only, never the pressed state.</summary>
		private static readonly HashSet<string> Known = new()
		{
			"hdr_gear",          // one full turn
			"hdr_close",         // quarter turn with back-ease
			"hdr_sound", "hdr_sound_off", // rocks left and right, settling level
			"hdr_globe",         // scaleX through zero and back
			"hdr_discord",       // rises, falls, settles
			"hdr_minimize",      // dips and rests
			"icon_refresh", "icon_retry",     // one full turn
			"icon_gamepad",      // rocks left and right, settling level
			"icon_play", "icon_play_solid", "icon_chevron_right", // 5 units right and back
			"icon_download",     // 4 units down and back
			"icon_info", "icon_question",     // scale pulse
			"icon_checklist", "icon_folder", "icon_wrench", "icon_licence", "icon_lock",
			"icon_sign_out", "icon_user", "icon_eye", "icon_pencil", "icon_discord", // scale pulse
			"icon_share",        // rotates up and down, then settles
		};

		/// <summary>The transforms set on a glyph, kept on it so they are created once per glyph.</summary>
		private sealed record Parts(ScaleTransform Scale, RotateTransform Rotate,
			TranslateTransform Move, TransformGroup Group);

		private static readonly DependencyProperty PartsProperty = DependencyProperty
			.RegisterAttached("Parts", typeof(Parts), typeof(HoverMotion));

		/// <summary>
		/// One class handler for every tab header: a Canvas named "Row" inside a
		/// TabItem's template plays its header's glyph motion on pointer-enter.
		/// </summary>
		static HoverMotion()
		{
			// The static constructor registers this handler once for every Canvas in the app, and
			// only after HoverMotion is first touched; other Canvases fall through the filter.
			EventManager.RegisterClassHandler(typeof(Canvas), FrameworkElement.MouseEnterEvent, new MouseEventHandler((object sender, MouseEventArgs _) =>
			{
				// Only a Canvas named "Row" whose templated parent is a TabItem plays a motion.
				if (sender is Canvas { Name: "Row" } &&
					((Canvas)sender).TemplatedParent is TabItem)
				{
					Play((TabItem)((Canvas)sender).TemplatedParent);
				}
			}));
		}

		/// <summary>The motion this button's glyph gets on pointer-enter, or none.</summary>
		public static void Play(FrameworkElement button)
		{
			if (!SystemParameters.ClientAreaAnimation) return;
			if (FindIcon(button) is not (Image icon, string kind)) return;
			if (Transforms(icon) is not Parts parts) return;

			switch (kind)
			{
				case "hdr_gear": case "icon_refresh": case "icon_retry":
					Run(parts.Rotate, RotateTransform.AngleProperty, new DoubleAnimation(0, 360, Long)
					{
						EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
					});
					break;
				case "hdr_close":
					// One quarter turn with back-ease: it arrives, carries past, comes back.
					Run(parts.Rotate, RotateTransform.AngleProperty, new DoubleAnimation(0, 90, Short)
					{
						EasingFunction = new BackEase { Amplitude = 0.35 }
					});
					break;
				case "icon_gamepad": case "hdr_sound": case "hdr_sound_off":
					// Decays to zero and rests level.
					Run(parts.Rotate, RotateTransform.AngleProperty, Keys(Long,
						0, -12, 10, -6, 3, 0));
					break;
				case "hdr_globe":
					// scaleX through zero to mirrored and back to full.
					Run(parts.Scale, ScaleTransform.ScaleXProperty, Keys(Long, 1, 0, -1, 0, 1));
					break;
				case "hdr_discord":
					Run(parts.Move, TranslateTransform.YProperty, Keys(Long, 0, -5, 0, -2, 0));
					break;
				case "hdr_minimize":
					Run(parts.Move, TranslateTransform.YProperty, Keys(Short, 0, 4, 0));
					break;
				case "icon_play": case "icon_play_solid": case "icon_chevron_right":
					Run(parts.Move, TranslateTransform.XProperty, Keys(Short, 0, 5, 0));
					break;
				case "icon_download":
					Run(parts.Move, TranslateTransform.YProperty, Keys(Short, 0, 4, 0));
					break;
				case "icon_share":
					Run(parts.Rotate, RotateTransform.AngleProperty, Keys(Long,
						0, 14, -8, 4, 0));
					break;
				// Also covers any Known name without its own case.
				default:
					// icon_info / icon_question and the rest: a barely-there pulse.
					Run(parts.Scale, ScaleTransform.ScaleXProperty, Keys(Short, 1, 1.14, 1));
					Run(parts.Scale, ScaleTransform.ScaleYProperty, Keys(Short, 1, 1.14, 1));
					break;
			}
		}

		private static (Image Icon, string Kind)? FindIcon(DependencyObject root)
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(root, i);
				if (child is Image { Source: { } source } img && img.Visibility == Visibility.Visible)
				{
					// Strips a "_gold" suffix so a variant shares its base preset, e.g.
					// "icon_play_gold.png" gives "icon_play".
					string kind = Path.GetFileNameWithoutExtension(source.ToString())
						.Replace("_gold", "", StringComparison.Ordinal);
					if (Known.Contains(kind)) return (img, kind);
				}
				// Depth-first: a child's whole subtree is searched before its next sibling, so the
				// first match in that order wins.
				if (FindIcon(child) is var inner and not null) return inner;
			}
			return null;
		}

		private static Parts? Transforms(Image icon)
		{
			// Reused only while the glyph still shows our group; if something else replaced it,
			// the checks below run again.
			if (icon.GetValue(PartsProperty) is Parts existing && icon.RenderTransform == existing.Group)
				return existing;
			// Leave a glyph with its own transform alone, rather than stacking one behind it.
			if (icon.RenderTransform is not null && !icon.RenderTransform.Value.IsIdentity)
				return null;

			ScaleTransform scale = new();
			RotateTransform rotate = new();
			TranslateTransform move = new();
			// Scale and rotate run before the translate, so offsets stay in screen units rather
			// than turning with the glyph.
			Parts parts = new(scale, rotate, move,
				new TransformGroup { Children = { scale, rotate, move } });
			// Centre origin makes rotation and scaling pivot on the glyph's middle.
			icon.RenderTransformOrigin = new Point(0.5, 0.5);
			icon.RenderTransform = parts.Group;
			icon.SetValue(PartsProperty, parts);
			return parts;
		}

		private static DoubleAnimationUsingKeyFrames Keys(Duration duration, params double[] values)
		{
			DoubleAnimationUsingKeyFrames animation = new() { Duration = duration };
			for (int i = 0; i < values.Length; i++)
			{
				animation.KeyFrames.Add(new EasingDoubleKeyFrame(values[i],
					KeyTime.FromPercent(i / (double)(values.Length - 1)),
					new SineEase { EasingMode = EasingMode.EaseInOut }));
			}
			return animation;
		}

		private static void Run(Animatable target, DependencyProperty property, AnimationTimeline animation)
		{
			// When it ends, the property returns to its base value, so the glyph always comes to
			// rest untransformed.
			animation.FillBehavior = FillBehavior.Stop;
			// A repeat hover mid-motion replaces the running animation, which restarts from the
			// current value.
			target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
		}
	}
}
