/*
 * Pulls a child's name and age out of a free-text order note. Clear is set only when the whole
 * note fits one recognised layout without ambiguity, and Reason otherwise says why it was not
 * accepted. The checks run in order: multiple people, conflicting ages, instruction words, a full
 * name-and-age pattern, then a labelled name alone. Name and Age may hold partial findings even
 * when Clear is false.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

internal sealed class ParsedPersonalization { public bool Clear; public string Name = "", Age = "", Reason = ""; }
internal static class PersonalizationReader {
    const string Person=@"[\p{L}][\p{L}'’\-]*(?: +[\p{L}][\p{L}'’\-]*){0,7}"; const string Unit=@"anos?|meses|m[eê]s|dias?";
    /// <summary>
    /// A unit becomes lowercase after a space, so "9 Anos" gives "9 anos", and a bare number stays
    /// as "9".
    /// </summary>
    static string AgeText(Match m) { string unit = m.Groups["u"].Value.ToLowerInvariant(); return m.Groups["a"].Value + (unit == "" ? "" : " " + unit); }
    public static ParsedPersonalization Read(string message, bool needsAge) {
        var parsed=new ParsedPersonalization(); if(String.IsNullOrWhiteSpace(message)){parsed.Reason="Sem dados na observação";return parsed;}
        // Line breaks become semicolons, so separate lines act as separators in the later
        // patterns.
        string text=message.Trim().Replace("\r\n",";").Replace("\n",";").Replace("\r",";"); text=Regex.Replace(text,@"[\t ]+"," ");
        var names=Regex.Matches(text,@"\bnome(?: da crian[cç]a)?\s*[:=\-]?\s*(?<n>[^,;|\d]+)",RegexOptions.IgnoreCase).Cast<Match>().Select(m=>m.Groups["n"].Value.Trim(' ', '.', '!')).ToList();
        // Distinct ignores case, so a repeated "9 anos" counts as one age.
        var ages=Regex.Matches(text,@"\b(?<a>\d{1,3})\s*(?<u>anos?|meses|m[eê]s|dias?)\b|\bidade\s*[:=\-]\s*(?<a>\d{1,3})\s*(?<u>anos?|meses|m[eê]s|dias?)?\b",RegexOptions.IgnoreCase).Cast<Match>().Select(AgeText).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if(names.Count==1 && names[0].Length<=80) parsed.Name=names[0]; if(ages.Count==1) parsed.Age=ages[0];
        // Plural words, a slash or ampersand between letters, or a lone "e" between words mark
        // several people. Repeated names are joined with " / " and cut to 80 characters.
        if(names.Count>1 || Regex.IsMatch(text,@"\b(nomes|g[eê]meos|crianças)\b|\p{L}\s*(?:/|&)\s*\p{L}|\p{L}\s+e\s+\p{L}",RegexOptions.IgnoreCase)) { if(names.Count>1){string group=String.Join(" / ",names.Distinct(StringComparer.OrdinalIgnoreCase));parsed.Name=group.Substring(0,Math.Min(80,group.Length));} parsed.Reason="Mais de um nome ou pessoa"; return parsed; }
        if(ages.Count>1) { parsed.Reason="Idades divergentes"; return parsed; }
        if(Regex.IsMatch(text,@"\b(n[aã]o|trocar|corrigir|corre[cç][aã]o|antes|agora|alterar|substituir|talvez|ou|endere[cç]o|entregar|entrega|tema|anivers[aá]rio|quero|colocar|coloque|pode|ser|favor)\b",RegexOptions.IgnoreCase)) { parsed.Reason="Texto com instrução ou divergência"; return parsed; }
        var full=Regex.Match(text,@"\A(?:nome(?: da crian[cç]a)?\s*[:=\-]?\s+|nome(?: da crian[cç]a)?\s*[:=\-]\s*)?(?<n>[\p{L}][\p{L}'’\-]*(?: +[\p{L}][\p{L}'’\-]*){0,7})\s*(?:[,;|]|\s-\s)\s*(?:idade\s*[:=\-]?\s*)?(?<a>\d{1,3})\s*(?<u>anos?|meses|m[eê]s|dias?)?\s*[.!]?\z",RegexOptions.IgnoreCase);
        // Without a unit, a number is accepted only if "idade" appears in the text. For example,
        // "Nome: Lucas; idade: 9" is Clear with Age "9", while "Lucas, 9" is rejected.
        if(full.Success) { parsed.Name=full.Groups["n"].Value.Trim(); parsed.Age=AgeText(full); if(parsed.Name.Length>80 || int.Parse(full.Groups["a"].Value)>120){parsed.Reason="Dados fora do padrão";return parsed;} if(full.Groups["u"].Value=="" && !Regex.IsMatch(text,@"\bidade\b",RegexOptions.IgnoreCase)){parsed.Reason="Idade sem identificação clara";return parsed;} parsed.Clear=true; return parsed; }
        var nameOnly=Regex.Match(text,@"\Anome(?: da crian[cç]a)?\s*[:=\-]\s*(?<n>[\p{L}][\p{L}'’\-]*(?: +[\p{L}][\p{L}'’\-]*){0,7})\s*[.!]?\z",RegexOptions.IgnoreCase);
        // A name with no age is Clear only when the caller does not need an age.
        if(nameOnly.Success){parsed.Name=nameOnly.Groups["n"].Value.Trim();parsed.Clear=!needsAge;parsed.Reason=needsAge?"Idade não informada":"";return parsed;}
        parsed.Reason="Formato não reconhecido com segurança"; return parsed; }
}
