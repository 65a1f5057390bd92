using System.Collections.Generic;

namespace FXSearch
{
  internal class Effect
  {
    public readonly string Type;
    public readonly string Name;

    public Effect(string type, string name)
    {
      Type = type;
      Name = name;
    }

    public string Key { get { return Type + ":" + Name; } }
  }

  internal class Row
  {
    public Effect E;
    public List<int> Hits = new List<int>();
  }
}
