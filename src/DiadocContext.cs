/*
 * Builds a Diadoc client over WinApiCrypt from the settings' API token and logs in with the stored
 * login and password. If authentication throws, the context is returned with Successful false, the
 * exception text in Message and no token, which callers test with IsNullOrEmpty. Each call
 * replaces the static instance.
 */
using Diadoc.Api;
using Diadoc.Api.Cryptography;

namespace Talneren.Diadoc
{
	public class DiadocContext
    {
        private static DiadocContext diadocContext;
        public WinApiCrypt winApiCrypt { get; private set; }
        public DiadocApi diadocApi { get; private set; }
        public DiadocSettings diadocSettings { get; private set; }
        public string diadocApiToken { get; private set; }
        public bool Successful { get; private set; }
        public string Message { get; private set; }

        protected DiadocContext(WinApiCrypt winApiCrypt, DiadocApi diadocApi, DiadocSettings diadocSettings, string Message = "")
        {
            this.diadocApi = diadocApi;
            this.winApiCrypt = winApiCrypt;
            this.diadocSettings = diadocSettings;
            this.Message = Message;
        }

        public static DiadocContext GetContext(DiadocSettings diadocSettings)
        {
            var crypt = new WinApiCrypt();
            var diadocApi = new DiadocApi(diadocSettings.DiadocApiToken, Constants.defaultApiUrl, crypt);
            try
            {
                diadocContext = new DiadocContext(crypt, diadocApi,  diadocSettings);
                diadocContext.diadocApiToken = diadocApi.Authenticate(diadocSettings.Login,
                                              diadocSettings.Password, null, null);
                diadocContext.Successful = true;
            }
            catch(System.Exception e)
            {
                diadocContext = new DiadocContext(crypt, diadocApi, diadocSettings, e.Message);
                diadocContext.Successful = false;
            }
            
            return diadocContext;

        }
    }
}
