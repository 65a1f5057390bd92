using System;
using System.Collections.Generic;
using System.Linq;

namespace FXSearch
{
  internal static class Matcher
  {
    public static List<Row> Search(string query, string filter)
    {
      string q = new string(query.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
      List<KeyValuePair<int, Row>> hits = new List<KeyValuePair<int, Row>>();
      foreach (Effect e in Store.Effects)
      {
        if (!Passes(e, filter)) continue;
        List<int> pos;
        int rank = Rank(e.Name, q, out pos);
        if (rank >= 0) hits.Add(new KeyValuePair<int, Row>(rank, new Row { E = e, Hits = pos }));
      }
      return hits.OrderBy(h => h.Key).ThenBy(h => h.Value.E.Name.Length).Select(h => h.Value).ToList();
    }

    public static List<Row> Quick(string filter)
    {
      List<Row> rows = new List<Row>();
      foreach (string key in Store.Recent.Concat(Store.Favs))
      {
        Effect e = Store.Effects.FirstOrDefault(x => x.Key == key);
        if (e != null && Passes(e, filter) && !rows.Any(r => r.E == e)) rows.Add(new Row { E = e });
      }
      return rows;
    }

    static bool Passes(Effect e, string filter)
    {
      if (filter == "all") return true;
      if (filter == "fav") return Store.IsFav(e.Key);
      return e.Type == filter;
    }

    // 0: start of the name, 1: start of a word, 2: contiguous, 3: scattered, -1: no match
    static int Rank(string name, string q, out List<int> pos)
    {
      List<int> idx = new List<int>();
      for (int i = 0; i < name.Length; i++) if (!char.IsWhiteSpace(name[i])) idx.Add(i);
      string s = new string(idx.Select(i => name[i]).ToArray()).ToLowerInvariant();
      pos = new List<int>();
      if (q.Length == 0) return 0;

      int best = -1, at = -1;
      for (int k = s.IndexOf(q, StringComparison.Ordinal); k >= 0; k = s.IndexOf(q, k + 1, StringComparison.Ordinal))
      {
        int rank = k == 0 ? 0 : !char.IsLetterOrDigit(name[idx[k] - 1]) ? 1 : 2;
        if (best < 0 || rank < best) { best = rank; at = k; }
      }
      if (best >= 0)
      {
        pos = idx.GetRange(at, q.Length);
        return best;
      }

      int j = 0;
      for (int k = 0; k < s.Length && j < q.Length; k++)
        if (s[k] == q[j]) { pos.Add(idx[k]); j++; }
      return j == q.Length ? 3 : -1;
    }
  }
}
