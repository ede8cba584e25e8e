/*
 * Creates a Ninject standard kernel and loads the modules found in assemblies whose file names
 * match KravMagaMobile.*.dll.
 */
using Ninject;

namespace KravMagaMobile
{
    public static class NinjectConfig
    {
        #region Methods (1) 

        // Public Methods (1) 

        public static IKernel CreateKernel()
        {
            var kernel = new StandardKernel();
            kernel.Load("KravMagaMobile.*.dll");
            return kernel;
        }

        #endregion Methods 

    }
}
