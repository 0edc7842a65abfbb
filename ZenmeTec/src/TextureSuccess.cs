/*
 * Pairs a texture name with whether its upload succeeded.
 */
namespace ZenmeTec{
	public class TextureSuccess{
	    public bool Success;
	    public string Name;

	    public TextureSuccess(bool Success, string Name){
	        this.Success = Success;
	        this.Name = Name;
	    }

	}
}
