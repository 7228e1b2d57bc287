using Seldevel.Controller;

namespace CoreLib
{
    public delegate void IconContext(IMagnetoClientConnectionChangedArgs args);
}
