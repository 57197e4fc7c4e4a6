// Stand-in for the game and ScriptHookVDotNet v3, not the real API: the natives that src/ calls.
// What they show is kept in Host: text drawn, sounds played and the density multipliers set.
namespace GTA.Native
{
    public enum Hash
    {
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT,
        DRAW_RECT,
        END_TEXT_COMMAND_DISPLAY_TEXT,
        PLAY_SOUND_FRONTEND,
        SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_PED_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME,
        SET_TEXT_CENTRE,
        SET_TEXT_COLOUR,
        SET_TEXT_FONT,
        SET_TEXT_OUTLINE,
        SET_TEXT_SCALE,
        SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME,
    }

    public sealed class InputArgument
    {
        private InputArgument(object value) { Value = value; }

        internal object Value { get; }

        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
    }

    public static class Function
    {
        /// <summary>The text given between BEGIN_ and END_TEXT_COMMAND_DISPLAY_TEXT.</summary>
        private static string _pendingText;

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            // Every hash not handled below, such as DRAW_RECT and the SET_TEXT_ calls, does
            // nothing in this stub, while ScriptHookVDotNet passes each call on to the game's
            // native.
            switch (hash)
            {
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    _pendingText = "";
                    break;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    _pendingText += (string)arguments[0].Value;
                    break;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Host.Texts.Add(_pendingText);
                    break;
                case Hash.PLAY_SOUND_FRONTEND:
                    Host.Sounds.Add((string)arguments[1].Value);
                    break;
                case Hash.SET_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME:
                case Hash.SET_RANDOM_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME:
                case Hash.SET_PARKED_VEHICLE_DENSITY_MULTIPLIER_THIS_FRAME:
                case Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME:
                case Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME:
                    Host.Densities[hash] = (float)arguments[0].Value;
                    break;
            }
        }
    }
}
