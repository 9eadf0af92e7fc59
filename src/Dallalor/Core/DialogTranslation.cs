/*
 * Holds one dialog line's translation. The CSV constructor reads the id from column 0, the source
 * file from column 2 and the chosen language's text from column (int)language+2, then builds uid
 * as pack.sourceFile.id. The other constructors either hold a bare content/choices pair or copy
 * every field.
 */
using System.Linq;

namespace Dallalor.Core
{
	public class DialogTranslation
	{
		public string id;
		public string uid;
		public string sourceFile;
		public string pack;
		public string content;
		public string choices;
	
		
		public DialogTranslation(string[] splitLine, string pack, SupportedLanguages language)
		{
			// With fewer than three columns, the object is returned with every field still null.
			if(splitLine.Length < 3)
			{
				UnityEngine.Debug.Log("Couldn't create translated dialog point from line: " + splitLine);
				return;
			}
			
			this.sourceFile = splitLine[2].ToLowerInvariant();
			this.pack = pack.ToLowerInvariant();
			this.id = splitLine[0].ToLowerInvariant();
			
			// For a language whose value is 1, the text sits at index 3, so the line needs at
			// least 4 columns; shorter lines get a placeholder text.
			if(splitLine.Length < (int)language+3)
			{
				UnityEngine.Debug.Log("Missing " + language.ToString() + "translation for: " + id + " in file: " + sourceFile + "in pack: " + this.pack);
				content = language.ToString() + " string missing";
			}
			else
			{
				content = splitLine[(int)language+2];
			}
			
			this.uid = pack + "." + sourceFile + "." + splitLine[0].ToLowerInvariant();
			if(sourceFile.Contains(" "))
			{
				UnityEngine.Debug.Log("Something wrong with the source in: " + this.pack + " id: " + id);
			}
		}
		
		public DialogTranslation(string contents, string choices)
		{
			this.content = contents;
			this.choices = choices;
		}
		
		public DialogTranslation(DialogTranslation copyFrom)
		{
			this.id = copyFrom.id;
			this.uid = copyFrom.uid;
			this.sourceFile = copyFrom.sourceFile;
			this.pack = copyFrom.pack;
			this.content = copyFrom.content;
			this.choices = copyFrom.choices;
		}
	}
}
