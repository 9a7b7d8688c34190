/*
 * Registers the file license provider and the license info source with Autofac, each as a single
 * instance shared by the container.
 */
using Autofac;

internal class LicensingModule : Autofac.Module {

    protected override void Load(Autofac.ContainerBuilder builder) {
        builder.RegisterType<FileLicenseProvider>()
            .SingleInstance();
        builder.RegisterType<LicenseInfoProvider>()
            .As<ILicenseInfoSource>()
            .SingleInstance();
    }
}
