// Stand-in for the Wraeclast Kit app, which setup installs and launches but which is not part of
// this project: it only opens a window saying so. Built with Mono's mcs by stubs/downloads.py.
using System.Windows.Forms;

static class StandInKit {
    static void Main() {
        Application.Run(new Form { Text = "Wraeclast Kit (stand-in)", Width = 420, Height = 160 });
    }
}
