/*
 * Adds the subclass's own headers to a request first, then adds the key under the Key header name.
 */
namespace SelsaNix.SubspaceClient
{
    public abstract class SubspaceAuthentication
    {
        protected abstract void AddSpecialAuthentication(HttpPostWebRequest post);
        public void AddAuthentication (HttpPostWebRequest post, string key)
        {
            AddSpecialAuthentication(post);
            post.Headers.Add(SubspaceManager.KeyParamName, key);
        }
    }
}
