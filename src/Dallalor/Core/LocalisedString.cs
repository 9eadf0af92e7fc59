/*
 * One localisation row: a lowercased id plus one translation per SupportedLanguages value. The
 * CSV-line constructor splits the line with quote handling and fills translations by column,
 * leaving missing ones empty. The array constructor takes the columns after the id as they are, so
 * the array length follows the input. AsString writes the id followed by each translation in
 * quotes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Dallalor.Core
{
	public class LocalisedString
	{
		public enum LocalisedStringCategory
		{
			Undefined,
			Item,
			Placeable,
			Pattern,
			MakerPiece,
			Wearable,
			UI,
			Villager,
			Blueprint,
			Fish,
			Maker,
			Online,
			Keys,
			Help,
			ControlSettings,
			Theme,
			Letters,
			Quests,
			FishingTournament,
			Farming,
			Recipes,
			Tutorial
		}
		public string id;
		public string[] translation;
		public LocalisedStringCategory category;
		
		public LocalisedString()
		{
			translation = new string[System.Enum.GetNames(typeof(SupportedLanguages)).Length];
			for(int i = 0; i < translation.Length; i++)
			{
				translation[i] = "";	
			}
		}
		
		/// <summary>
		/// Example: greet,"Hello, you",Bonjour gives id "greet", translation[0] "Hello, you" and
		/// translation[1] "Bonjour".
		/// </summary>
		public LocalisedString(string line)
		{
			translation = new string[System.Enum.GetNames(typeof(SupportedLanguages)).Length];
			for(int i = 0; i < translation.Length; i++)
			{
				translation[i] = "";	
			}
			
			var splitLine = SplitCsvLine(line);
			
			if(splitLine.Length == 0)
			{
				Debug.LogError("Cannot create LocalisedString with empty csv");
				return;	
			}
			
			id = splitLine[0].ToLowerInvariant();
				
			if(splitLine.Length < 2)
			{
				WSDebug.LogWarning("Loc: CSV Line Error: \"" + line + "\"");	
				return;
			}

			// Column i maps to language i-1; columns beyond the language count are ignored.
			for(int i = 1; i <= System.Enum.GetNames(typeof(SupportedLanguages)).Length; i++)
			{
				if(i < splitLine.Length)
				{
					translation[i-1] = splitLine[i];
				}
			}
		}
		
		public LocalisedString(string[] parts)
		{
			id = parts[0].ToLowerInvariant();
			List<string> bits = parts.ToList();
			bits.RemoveAt(0);
			translation = bits.ToArray();
		}
		
		public string AsString()
		{
			string outputLine = id;
			foreach(var v in translation)
			{
				// The id is written bare and each translation is wrapped in double quotes.
				outputLine += ",\"" + v + "\"";
			}
			return outputLine;
		}
		
		private static string[] SplitCsvLine(string line)
		{
			var parts = new List<string>();
			var current = new System.Text.StringBuilder();
			bool inQuotes = false;
			for(int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if(c == '"')
				{
					// Inside quotes, a doubled quote stands for one literal quote, so "say ""hi"""
					// reads as say "hi".
					if(inQuotes && i + 1 < line.Length && line[i+1] == '"')
					{
						current.Append('"');
						i++;
					}
					else
					{
						inQuotes = !inQuotes;
					}
				}
				else if(c == ',' && !inQuotes)
				{
					parts.Add(current.ToString());
					current.Length = 0;
				}
				else
				{
					current.Append(c);
				}
			}
			// The last field is added after the loop, so a trailing comma gives a final empty
			// field.
			parts.Add(current.ToString());
			return parts.ToArray();
		}
	}
}
