/*
 * Holds the progress of a texture upload run: the current item, counters, a percentage and a map
 * of TextureSuccess results keyed by string. The helper methods read only that map and
 * CurrentLength, so callers fill UploadSuccess as each texture finishes before asking for a
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZenmeTec{
	public class TextureUploadInfo{
	    public int CurrentLength = 0;
	    public int CurrentId = 0;
	    public int TotalNumberOfTextures = 0;
	    public float alreadyUploadedPerc = 0;
	    public Dictionary<string,TextureSuccess> UploadSuccess=new Dictionary<string, TextureSuccess>();
	    public Boolean IsUploading = false;
	    public String CurrentName = "";
	    /// <summary>
	    /// Integer division runs first. A CurrentLength of 1000 gives 1000 / 182 = 5, then 5 * 0.2
	    /// = 1 second. Any length below 182 gives 0.
	    /// </summary>
	    public int EstimateSecondsToFinish(){
	        return (int)( ( CurrentLength /182 )*0.2);
	    }

	    public bool FinishedWithErrors(){
	        // An empty map counts as a run with errors, so GetFinalOutcomeString reports errors
	        // before any result is recorded.
	        if (UploadSuccess.Count == 0){
	            return true;
	        }

	        foreach (var texture in UploadSuccess){
	            if (texture.Value.Success == false){
	                return true;
	            }
	        }
	        return false;
	    }

	    public string GetFinalOutcomeString(){
	        if (FinishedWithErrors()){
	            var errorLogString = new StringBuilder();
	            var errorOutputCounter = 0;
	            errorLogString.AppendLine("\nFinished with errors, couldn't upload following textures: ");
	            foreach (var texture in UploadSuccess){
	                if (texture.Value.Success == false){
	                    errorLogString.AppendLine(texture.Value.Name);
	                    errorOutputCounter++;
	                }
	                // At most two failed names are listed. Once the second is added, the text ends
	                // with "and others...", whether or not more failures follow.
	                if (errorOutputCounter > 1){
	                    errorLogString.AppendLine("and others...");
	                    break;
	                }
	            }
	            return errorLogString.ToString();
	        }
	        return "\n\nSuccessfully uploaded all texture files!";
	    }

		public int GetNumberOfUploadedTextures(){
		    int numberOfTexturesSuccess = 0;
		    foreach (var texture in UploadSuccess){
		        if (texture.Value.Success) numberOfTexturesSuccess++;
		    }
		    return numberOfTexturesSuccess;
		}
	}
}
