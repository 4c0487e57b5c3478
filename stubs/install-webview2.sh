#!/bin/sh
# Stand-in install of the WebView2 runtime on Mono: writes the value "pv" of the runtime's
# EdgeUpdate key into the current user's Mono registry (files under $HOME/.mono), which is what
# the shell's WebView2Available() looks for. The stand-in control itself is built into the shell.
key="$HOME/.mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}"
mkdir -p "$key"
printf '<values>\n<value name="pv"\ntype="string">1.0.2903.40</value>\n</values>\n' > "$key/values.xml"
