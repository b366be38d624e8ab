/*
 * Fills placeholders in Word .docx content and converts files to PDF. The four public
 * SearchAndReplace entry points open a WordprocessingDocument from a file path, a storage-provider
 * stream or a caller stream, and all of them pass it to SearchAndReplace, which treats each key of
 * DocumentParameters as a placeholder and its value as the replacement. A placeholder found whole
 * inside one run is replaced in that run. When a run ends with the start of a placeholder,
 * CheckPatternInText reports a partial match and ReplaceTextAcrossRuns writes the replacement into
 * the first run and removes the rest of the placeholder from the runs that follow. ConvertToPdf is
 * static and runs soffice headless in its own temp folder.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using QuaraDor.Practices.LayerSupportClasses.Features.Storage.Common;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.DocumentBuilder;

public class DocumentProcessor : IDocumentProcessor
{
	/// <summary>
	/// Read only by the path overload of SearchAndReplaceAndSave, which opens the file through it;
	/// SetStorageContainer can replace it after construction.
	/// </summary>
	private IStorageProvider _storageProvider;
	
	public void SetStorageContainer(IStorageProvider storageProvider)
	{
		_storageProvider = storageProvider;
	}

	public DocumentProcessor(IStorageProvider storageProvider)
	{
		_storageProvider = storageProvider;
	}

	/// <summary>
	/// Edits a temp copy, so the input file is never changed; the edited copy overwrites
	/// fullPathFileoutput, and the finally block deletes the temp file even when a step fails.
	/// </summary>
	public void SearchAndReplaceAndSaveAs(string fullPathFileIn, DocumentParameters documentParameters, string fullPathFileoutput)
	{
		string tempDocxFile = Path.GetTempFileName();
		try
		{
			// GetTempFileName has already created an empty file at this path, which is why the
			// copy must allow overwrite.
			File.Copy(fullPathFileIn, tempDocxFile, true);

			using (FileStream fileStream = new FileStream(tempDocxFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				using (WordprocessingDocument doc = WordprocessingDocument.Open(fileStream, true))
				{
					// No explicit Save here: the changes reach the temp file when the document is
					// disposed (OpenXml autosave), and that happens before the copy below.
					SearchAndReplace(doc, documentParameters);

				}
			}

			File.Copy(tempDocxFile, fullPathFileoutput, true);
		}
		finally
		{
			File.Delete(tempDocxFile);
		}
	}

	public void SearchAndReplaceAndSave(string fullPathFileIn, DocumentParameters documentParameters)
	{
		// .Result blocks on the provider's async call; the stream is opened read-write so that
		// doc.Save can write back into the same file.
		using (Stream fileStream = _storageProvider.GetFileStream(fullPathFileIn, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite).Result)
		{
			using (WordprocessingDocument doc = WordprocessingDocument.Open(fileStream, true))
			{
				SearchAndReplace(doc, documentParameters);

				doc.Save();
			}
		}
	}

	/// <summary>
	/// Edits the caller's stream in place and saves back into it, so the stream must be both
	/// readable and writable.
	/// </summary>
	public void SearchAndReplaceAndSave(Stream inputDocxStream, DocumentParameters documentParameters)
	{
		using (WordprocessingDocument doc = WordprocessingDocument.Open(inputDocxStream, true))
		{
			SearchAndReplace(doc, documentParameters);

			doc.Save();
		}
	}

	public void SearchAndReplaceAndSaveAs(Stream inputDocxStream, DocumentParameters documentParameters, Stream outputDocxStream)
	{
		// Working on a memory copy leaves the input stream untouched and lets it be read-only; the
		// input is copied from its current position.
		var memoryStreamDocx = new MemoryStream();
		inputDocxStream.CopyTo(memoryStreamDocx);
		memoryStreamDocx.Position = 0;

		using (WordprocessingDocument doc = WordprocessingDocument.Open(memoryStreamDocx, true))
		{
			SearchAndReplace(doc, documentParameters);
		}

		// The document was disposed above, which flushes its edits into the memory stream; the
		// stream is rewound so the whole result is copied to the output at the output's current
		// position.
		memoryStreamDocx.Position = 0;
		memoryStreamDocx.CopyTo(outputDocxStream);
	}

	public static string ConvertToPdf(string fullPathInputFile, string fullPathOutputPdfFile)
	{
		// One random folder per call holds both the soffice profile and the output, so conversions
		// running at the same time do not share a profile or collide on file names; finally
		// deletes it.
		string outputDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(outputDirectory);
		try
		{
			int convertTimeOut = 120000;

			ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
			myProcessStartInfo.FileName = "soffice";
			// UserInstallation expects a file URI, hence Uri.AbsoluteUri on the profile path
			// inside the temp folder.
			myProcessStartInfo.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(outputDirectory, "profile")).AbsoluteUri);
			myProcessStartInfo.ArgumentList.Add("--headless");
			myProcessStartInfo.ArgumentList.Add("--convert-to");
			myProcessStartInfo.ArgumentList.Add("pdf");
			myProcessStartInfo.ArgumentList.Add("--outdir");
			myProcessStartInfo.ArgumentList.Add(outputDirectory);
			myProcessStartInfo.ArgumentList.Add(fullPathInputFile);
			myProcessStartInfo.UseShellExecute = false;
			myProcessStartInfo.CreateNoWindow = true;

			using Process myProcess = Process.Start(myProcessStartInfo);
			// Waits at most 120000 ms (two minutes); on timeout the whole process tree is killed
			// and the call throws.
			if (!myProcess.WaitForExit(convertTimeOut))
			{
				myProcess.Kill(true);
				throw new ApplicationException("The converting process didn't respond in " + convertTimeOut + " ms");
			}

			// soffice names its output after the input's base name, e.g. /in/report.docx becomes
			// report.pdf in outputDirectory; a nonzero exit code or a missing file counts as
			// failure.
			string convertedFilePath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(fullPathInputFile) + ".pdf");
			if (myProcess.ExitCode != 0 || !File.Exists(convertedFilePath))
				throw new ApplicationException("Error while converting " + fullPathInputFile + " to pdf");

			// Overwrites any existing file at the target path before the temp folder is removed.
			File.Move(convertedFilePath, fullPathOutputPdfFile, true);
			return fullPathOutputPdfFile;
		}
		finally
		{
			Directory.Delete(outputDirectory, true);
		}
	}

	/// <summary>
	/// Returns FullyFound with the first index when the whole pattern occurs; otherwise
	/// PartiallyFound at the start of the longest pattern prefix that ends the text; otherwise
	/// NotFound with -1. Example: text "Hello {{na", pattern "{{name}}": there is no full match,
	/// prefixes of length 8 to 5 fail, and "{{na" (length 4) ends the text at index 6, so the
	/// result is PartiallyFound at 6.
	/// </summary>
	internal PatternMatchResult CheckPatternInText(string text, string pattern)
	{
		int startIndex = text.IndexOf(pattern);
		if (startIndex != -1) return new PatternMatchResult(PatternMatchStatus.FullyFound, startIndex);

		// Check for partial match at the end, the longest first (the placeholder starts as early as the run's end allows)
		for (int i = pattern.Length; i >= 1; i--)
		{
			string partialPattern = pattern.Substring(0, i);
			startIndex = text.LastIndexOf(partialPattern);

			// Only a prefix at the very end of the run can continue into the next run; in that
			// case LastIndexOf gives text.Length - i.
			if (startIndex != -1 && text.EndsWith(partialPattern))
			{
				return new PatternMatchResult(PatternMatchStatus.PartiallyFound, startIndex);
			}
		}

		return new PatternMatchResult(PatternMatchStatus.NotFound, -1);
	}
	
	/// <summary>
	/// Only the main body is searched. The runs are listed again for each key and paragraph, so
	/// text produced by earlier replacements is visible when later keys are handled.
	/// </summary>
	internal void SearchAndReplace(WordprocessingDocument doc, DocumentParameters documentParameters)
	{
		var body = doc.MainDocumentPart.Document.Body;
		foreach (var item in documentParameters)
		{
			string originalPattern = item.Key;
			string replacement = item.Value;

			foreach (var paragraph in body.Descendants<Paragraph>())
			{
				// InnerText joins all runs, so a placeholder split across runs still passes this
				// test and reaches the run-by-run search.
				if (!paragraph.InnerText.Contains(item.Key)) continue; // perf optimization
				var runs = paragraph.Descendants<Run>().ToList();

				for (int i = 0; i < runs.Count; i++)
				{
					Run run = runs[i];
					string text = run.InnerText;
					var result = CheckPatternInText(text, originalPattern);

					if (result.Status == PatternMatchStatus.FullyFound)
					{
						// Replaces every whole occurrence in this run; the check below then looks
						// only for a placeholder that starts at the end of the new text.
						text = text.Replace(originalPattern, replacement);
						ReplaceTextInRun(run, text);
						result = CheckPatternInText(text, originalPattern); // the placeholder may also start at the end of the run
					}
					if (result.Status == PatternMatchStatus.PartiallyFound)
					{
						// Handle the case where the pattern spans multiple runs
						int startIndexInRun = result.Index;
						bool patternMatched = false;
						string combinedText = text;
						// combinedText grows one following run at a time, starting from this run's
						// full text.
						int j = i + 1;

						for (; j < runs.Count; j++)
						{
							combinedText += runs[j].InnerText;
							// Substring drops the text before the placeholder. Example: runs "Dear
							// {{na" and "me}}," with startIndexInRun 5 give "{{name}},", which
							// starts with the pattern, so the match covers runs i to j.
							if (combinedText.Substring(startIndexInRun).StartsWith(originalPattern))
							{
								// Put the replacement into run i and take the rest of the pattern out of the runs after it
								ReplaceTextAcrossRuns(runs, i, j, originalPattern, replacement);
								// The loop's i++ then moves to run j, so any text after the
								// pattern in run j is searched again.
								i = j - 1; // Go on from the run where the pattern ended
								patternMatched = true;
								break;
							}
							// Break if the pattern cannot be partially matched across runs
							if (!originalPattern.StartsWith(combinedText.Substring(startIndexInRun)))
							{
								patternMatched = false;
								break;
							}
						}
						// With no match, the loop's i++ lands on run j, the run that broke the
						// prefix, which may start a placeholder of its own; when j reached
						// runs.Count, the loop ends instead.
						if (!patternMatched)
						{
							// Continue search from the last checked position
							i = j - 1;
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Finds the match in the start run again rather than taking the caller's index. It writes the
	/// text before the placeholder plus the replacement into that run, empties the runs that hold
	/// only the middle of the pattern without removing them, and cuts the pattern's tail from the
	/// front of the run where it ends.
	/// </summary>
	private void ReplaceTextAcrossRuns(List<Run> runs, int startRunIndex, int endRunIndex, string pattern, string replacement)
	{
		string startRunText = runs[startRunIndex].InnerText;
		var startRunResult = CheckPatternInText(startRunText, pattern);

		string initialText;
		string remainingPattern = string.Empty;
		if (startRunResult.Status == PatternMatchStatus.PartiallyFound)
		{
			initialText = startRunText.Substring(0, startRunResult.Index) + replacement;
			// The part of the pattern not in the start run: for "{{name}}" with a run ending in
			// "{{na" (4 characters), this is "me}}".
			remainingPattern = pattern.Substring(startRunText.Length - startRunResult.Index);
		}
		else
		{
			// A whole match in the start run keeps the text after the pattern and leaves
			// remainingPattern empty, so nothing is taken out of later runs.
			initialText = startRunText.Substring(0, startRunResult.Index) + replacement + startRunText.Substring(startRunResult.Index + pattern.Length);
		}
		
		ReplaceTextInRun(runs[startRunIndex], initialText);

		// Process remaining runs for the remaining part of the pattern
		for (int i = startRunIndex + 1; i < runs.Count; i++)
		{
			string runText = runs[i].InnerText;
			if (runText.Length == 0) continue; // a run without text holds no part of the pattern
			var runResult = CheckPatternInText(runText, remainingPattern);
			// A run holding only a middle slice ends with a prefix of remainingPattern; the run
			// holding the end begins with all of it, and that length is cut off.
			if (runResult.Status == PatternMatchStatus.PartiallyFound)
			{
				// Clear the contents of ongoing run
				ReplaceTextInRun(runs[i], "");
				// Example: remaining "me}}" and run "me" give index 0, so "}}" is carried on; the
				// next run "}}," then becomes ",".
				remainingPattern = remainingPattern.Substring(runText.Length - runResult.Index);
			}
			else
			{
				// Found the remaning part of the pattern => replace
				ReplaceTextInRun(runs[i], runText.Substring(remainingPattern.Length));
				// Runs after the end of the pattern are left untouched.
				return;
			}
		}
	}

	/// <summary>
	/// Removes only Text children, so run properties and other content stay; the new Text preserves
	/// spaces so leading and trailing blanks survive.
	/// </summary>
	private void ReplaceTextInRun(Run run, string newText)
	{
		run.RemoveAllChildren<Text>();
		run.AppendChild(new Text(newText) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
	}
}
