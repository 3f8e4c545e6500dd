// Stand-in for MelonLoader's MelonLogger (not the real one): prefixes each line with the mod's name and hands it on.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            private readonly Action<string> _output;

            public Instance(string name, Action<string> output)
            {
                _name = name;
                _output = output;
            }

            public void Msg(string txt) => _output("[" + _name + "] " + txt);
            public void Warning(string txt) => _output("[" + _name + "] [WARNING] " + txt);
            public void Error(string txt) => _output("[" + _name + "] [ERROR] " + txt);
        }
    }
}
