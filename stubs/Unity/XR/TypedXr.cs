// Stand-in only (not a Unity type): the player's -xr switch, a worn headset with two controllers, posed and pressed by typed commands.
using System;
using System.Globalization;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;

namespace UnityEngine
{
    public static class TypedXr
    {
        private const string Usage = "xr head X Y Z [YAW PITCH], xr hand left|right X Y Z [YAW PITCH [ROLL]], "
            + "xr press left|right trigger|grip|primary|secondary|menu [SECONDS], xr stick left|right X Y";

        static TypedXr()
        {
            Worn = Array.IndexOf(Environment.GetCommandLineArgs(), "-xr") >= 0;
        }

        /// <summary>
        /// A headset is worn and tracked, with both controllers in hand: -xr on the command line, or
        /// set by a test (it stays on through Host.Reset). Putting it on starts a standing pose:
        /// eyes 1.6 m up, hands in front, all facing +z.
        /// </summary>
        public static bool Worn
        {
            get => XRHMD.current != null;
            set
            {
                XRHMD.current = value ? new XRHMD() : null;
                XRController.leftHand = value ? new XRController("LeftHand") : null;
                XRController.rightHand = value ? new XRController("RightHand") : null;
                if (!value) return;
                XRHMD.current.devicePosition.value = new Vector3(0f, 1.6f, 0f);
                XRController.leftHand.devicePosition.value = new Vector3(-0.2f, 1.2f, 0.3f);
                XRController.rightHand.devicePosition.value = new Vector3(0.2f, 1.2f, 0.3f);
                XRHMD.current.deviceRotation.value = XRController.leftHand.deviceRotation.value
                    = XRController.rightHand.deviceRotation.value = Quaternion.identity;
            }
        }

        /// <summary>
        /// Applies one `xr` command; returns why it was refused, else null. Poses are in the XR
        /// origin's space, in metres; YAW turns right, PITCH up, ROLL clockwise, in degrees.
        /// </summary>
        public static string Do(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!Worn) return "no headset: start the player with -xr";
            if (words.Length < 2) return Usage;
            bool hand = words[1] == "hand";
            XRController controller = words.Length > 2 ? words[2] switch
            {
                "left" => XRController.leftHand,
                "right" => XRController.rightHand,
                _ => null
            } : null;
            switch (words[1])
            {
                case "head":
                case "hand":
                    int first = hand ? 3 : 2;
                    float[] n = Numbers(words, first);
                    if ((hand && controller == null) || n == null || (n.Length != 3 && n.Length != 5 && !(hand && n.Length == 6))) break;
                    Vector3Control position = hand ? controller.devicePosition : XRHMD.current.devicePosition;
                    QuaternionControl rotation = hand ? controller.deviceRotation : XRHMD.current.deviceRotation;
                    position.value = new Vector3(n[0], n[1], n[2]);
                    if (n.Length > 3) rotation.value = Quaternion.Euler(-n[4], n[3], n.Length > 5 ? -n[5] : 0f);
                    return null;
                case "press":
                    float seconds = 0f;
                    if (controller == null || words.Length < 4 || words.Length > 5
                        || (words.Length == 5 && !float.TryParse(words[4], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                        || controller.Find(words[3] is "trigger" or "grip" ? words[3] : words[3] + "Button") is not ButtonControl button) break;
                    TypedInput.Press(button, seconds);
                    return null;
                case "stick":
                    float[] xy = Numbers(words, 3);
                    if (controller == null || xy == null || xy.Length != 2) break;
                    controller.primary2DAxis.value = new Vector2(Mathf.Clamp(xy[0], -1f, 1f), Mathf.Clamp(xy[1], -1f, 1f));
                    return null;
            }
            return Usage;
        }

        // The words from the first on as numbers; null if any isn't one.
        private static float[] Numbers(string[] words, int first)
        {
            if (words.Length < first) return null;
            var numbers = new float[words.Length - first];
            for (int i = 0; i < numbers.Length; i++)
            {
                if (!float.TryParse(words[first + i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return null;
            }
            return numbers;
        }

        /// <summary>Fresh devices in the standing pose, nothing pressed.</summary>
        internal static void Reset() => Worn = Worn;
    }
}
