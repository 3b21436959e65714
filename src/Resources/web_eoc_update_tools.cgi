#!/bin/sh
# Device-side update tool, run with the device's root as working directory: unpacks the
# package uploaded to update/eoc_update.tar.gz in place and reports success.
tar -xzf update/eoc_update.tar.gz && printf 'succes@'
