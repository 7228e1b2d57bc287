using System.Collections.Generic;

namespace Seldevel.Alerts.Actions
{
    //Token for auth with various apis, also has optial parameter data
    public class AttachToken
    {
        public AttachToken()
        {

        }
        //auth token used in various apis
        public string Token { get; set; }

        //optional paramters passed along with token
        public Dictionary<string, object> Params { get; set; }
    }
}
