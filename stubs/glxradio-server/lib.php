<?php
// Stand-in for the LANVEDOR Radio web application (glxradio-server), which cannot be had here.
const GLXR_VERSION = '4.2.0';

/** Datenordner: GLXR_DATEN, wenn gesetzt (Windows), sonst daten/ neben den Skripten. */
function glxr_daten(): string
{
    $ordner = getenv('GLXR_DATEN');
    return $ordner !== false && $ordner !== '' ? $ordner : __DIR__ . '/daten';
}
