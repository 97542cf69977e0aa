# The runtime environment of the host and the tests (sourced by host/start.sh and tests/run.sh):
# Encoding.Default is the locale's charset under Mono: ISO-8859-1 gives Windows-1252, the ANSI code page of the product's servers
# (LC_NUMERIC=C: with a German numeric locale the ODBC driver writes decimals with a comma, which Mono reads as a group separator)
# (MONO_IOMAP=all maps the backslashes of the code's paths; it works on absolute paths, so the folder settings are absolute)
locale -a | grep -qix 'de_DE.iso88591' || localedef -i de_DE -f ISO-8859-1 de_DE.ISO-8859-1
export MONO_IOMAP=all LANG=de_DE.ISO-8859-1 LC_NUMERIC=C
