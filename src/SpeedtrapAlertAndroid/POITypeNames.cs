/*
 * Maps every PoiType value, cast to int, to its display names keyed by language tag, so callers
 * can look up a localized label for a point of interest. The outer key is the int value of the
 * enum, so lookups must cast the PoiType first. Every entry has "en", "fr", "hu" and "ru" names,
 * but only the first five types also have an "en-GB" name, so a lookup by "en-GB" must handle a
 * missing key. Some types share the same text; for example, camera_multifunction_speed and
 * camera_multifunction_speed_urban have identical "en", "hu" and "ru" names.
 */
using BraveRia.SpeedtrapAlert;
using System;
using System.Collections.Generic;

namespace SpeedtrapAlertAndroid
{
    /// <summary>
    /// Static holder for the localized POI names; it has no methods, only the table below.
    /// </summary>
    public static class POITypeNames
    {
        /// <summary>
        /// Built once when the type is initialized. The collection initializer calls Add for each
        /// entry, so two PoiType members with the same int value would throw during type
        /// initialization. The field is public and not readonly, so any caller can replace or edit
        /// the table.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> International = new()
        {
            { (int)PoiType.eraser, new Dictionary<string, string>
                {
                    { "en", "POI eraser" },
                    { "en-GB", "POI eraser" },
                    { "fr", "Effaceur de POI " },
                    { "hu", "POI törlés"    },
                    { "ru", "Точка-ластик" }
                }
            },
            { (int)PoiType.camera_fix_speed, new Dictionary<string, string>
                {
                    { "en", "Fixed speed camera"                                 },
                    { "en-GB", "Speed camera"                                    },
                    { "fr", "Radar fixe"                                  },
                    { "hu", "Telepített sebességmérő kamera" },
                    { "ru", "Камера скорости"                              }
                }
            },
            { (int)PoiType.camera_redlight_speed, new Dictionary<string, string>
                {
                    { "en", "Redlight and speed camera"                          },
                    { "en-GB", "Redlight and speed camera"                       },
                    { "fr", "Radar de feu rouge et de vitesse"                   },
                    { "hu", "Piros lámpa figyelés és sebességellenőrzés" },
                    { "ru", "Камера светофора и скорости"                        }
                }
            },
            { (int)PoiType.camera_redlight, new Dictionary<string, string>
                {
                    { "en", "Redlight camera"                      },
                    { "en-GB", "Redlight camera"                   },
                    { "fr", "Radar de feu rouge"                   },
                    { "hu", "Piros lámpa figyelés"     },
                    { "ru", "Камера светофора"                    }
                }
            },
            { (int)PoiType.camera_average_speed, new Dictionary<string, string>
                {
                    { "en", "Average speed camera"                                    },
                    { "en-GB", "Average speed check"                       },
                    { "fr", "Radar de tronçon"                                  },
                    { "hu", "Átlagsebesség-mérő kamera"  },
                    { "ru", "Контроль средней"                             }
                }
            },
            { (int)PoiType.camera_risk, new Dictionary<string, string>
                {
                    { "en", "Risk of mobile speed camera"                        },
                    { "fr", "Radar mobile possible"                              },
                    { "hu", "Lehetséges mobil sebességmérő kamera" },
                    { "ru", "Риск мобильной засады"                              }
                }
            },
            { (int)PoiType.camera_fix_speed_spare, new Dictionary<string, string>
                {
                    { "en", "Variable speed camera"                              },
                    { "fr", "Radar à vitesse variable"                           },
                    { "hu", "Változtatható sebességhatárú kamera" },
                    { "ru", "Камера нефиксированной скорости"                    }
                }
            },
            { (int)PoiType.camera_average_speed_check, new Dictionary<string, string>
                {
                    { "en", "Average speed check start"                                       },
                    { "fr", "Radar de tronçon début"                                   },
                    { "hu", "Átlagsebesség-ellenőrzés kezdete"            },
                    { "ru", "Контроль средней старт"                                }
                }
            },
            { (int)PoiType.camera_average_speed_check_end, new Dictionary<string, string>
                {
                    { "en", "Average speed check end"                                 },
                    { "fr", "Radar de tronçon fin"                             },
                    { "hu", "Átlagsebesség-ellenőrzés vége" },
                    { "ru", "Контроль средней финиш"                         }
                }
            },
            { (int)PoiType.camera_average_speed_midle, new Dictionary<string, string>
                {
                    { "en", "Average speed check middle"                               },
                    { "fr", "Radar de tronçon milieu"                           },
                    { "hu", "Átlagsebesség-ellenőrzés köztespont" },
                    { "ru", "Контроль средней промежуточный"                 }
                }
            },
            { (int)PoiType.camera_average_speed_virtual_end, new Dictionary<string, string>
                {
                    { "en", "Average speed check virtual end"                                 },
                    { "fr", "Radar virtuel de tronçon: fin"                            },
                    { "hu", "Átlagsebesség-ellenőrzés virtuális vége" },
                    { "ru", "Контроль средней виртуальный финиш"                         }
                }
            },
            { (int)PoiType.camera_double, new Dictionary<string, string>
                {
                    { "en", "Average and instant speed camera"                          },
                    { "fr", "Radar de tronçon et radar fixe"                     },
                    { "hu", "Átlag- és pillanatnyi sebességmérő kamera" },
                    { "ru", "Комплекс контроля + средняя"                          }
                }
            },
            { (int)PoiType.camera_double_start, new Dictionary<string, string>
                {
                    { "en", "Average and instant speed camera start"                   },
                    { "fr", "Début de radar de tronçon et radar fixe"            },
                    { "hu", "Átlag- és pillanatnyi sebességmérés kezdete" },
                    { "ru", "Комплекс контроля + средняя старт"                   }
                }
            },
            { (int)PoiType.camera_double_end, new Dictionary<string, string>
                {
                    { "en", "Average and instant speed camera finish"             },
                    { "fr", "Fin de radar de tronçon et radar fixe"        },
                    { "hu", "Átlag- és pillanatnyi sebességmérés vége" },
                    { "ru", "Комплекс контроля + средняя финиш"               }
                }
            },
            { (int)PoiType.camera_fix_speed_tunnel, new Dictionary<string, string>
                {
                    { "en", "Tunnel speed camera"                                },
                    { "fr", "Radar dans tunnel"                                  },
                    { "hu", "Alagút sebességmérő kamera"         },
                    { "ru", "Камера в туннеле"                                   }
                }
            },
            { (int)PoiType.camera_fix_speed_tunnel_end, new Dictionary<string, string>
                {
                    { "en", "Tunnel exit speed camera"                           },
                    { "fr", "Radar en sortie de tunnel"                          },
                    { "hu", "Alagút kijárat sebességmérő kamera" },
                    { "ru", "Камера в конце туннеля"                             }
                }
            },
            { (int)PoiType.camera_discriminating_vehicles, new Dictionary<string, string>
                {
                    { "en", "Discriminating vehicles speed camera"               },
                    { "fr", "Radar discriminant"                                 },
                    { "hu", "Megkülönböztető jelzésű járművek sebességmérése"    },
                    { "ru", "Радар дискриминант"                                 }
                }
            },
            { (int)PoiType.camera_multifunction_speed, new Dictionary<string, string>
                {
                    { "en", "Multifunction speed camera"                         },
                    { "fr", "Radar tourelle"                                     },
                    { "hu", "Multifunkciós sebességmérő kamera"  },
                    { "ru", "Комплекс контроля"                                  }
                }
            },
            { (int)PoiType.camera_multifunction_speed_urban, new Dictionary<string, string>
                {
                    { "en", "Multifunction speed camera"                         },
                    { "fr", "Radar urbain"                                       },
                    { "hu", "Multifunkciós sebességmérő kamera"  },
                    { "ru", "Комплекс контроля"                                  }
                }
            },
            { (int)PoiType.camera_multifunction_speed_and_redlight, new Dictionary<string, string>
                {
                    { "en", "Multifunction speed and redlight camera"                   },
                    { "fr", "Radar urbain feu rouge et vitesse "                        },
                    { "hu", "Multifunkciós sebességmérő és piros lámpát figyelő kamera" },
                    { "ru", "Комплекс контроля"                                         }
                }
            },
            { (int)PoiType.camera_autonomous_radar, new Dictionary<string, string>
                {
                    { "en", "Autonomous radar"                                   },
                    { "fr", "Radar autonome"                                     },
                    { "hu", "Független radar"                                    },
                    { "ru", "Автономный радар"                                   }
                }
            },
            { (int)PoiType.camera_roadworks, new Dictionary<string, string>
                {
                    { "en", "Roadworks speed camera"                                 },
                    { "fr", "Radar de chantier"                                      },
                    { "hu", "Sebességmérés útépítésnél"              },
                    { "ru", "Контроль скорости на участке работ"                     }
                }
            },
            { (int)PoiType.camera_gatso, new Dictionary<string, string>
                {
                    { "en", "GATSO"      },
                    { "fr", "GATSO"      },
                    { "hu", "GATSO kamera"      },
                    { "ru", "GATSO"      }
                }
            },
            { (int)PoiType.camera_fixed, new Dictionary<string, string>
                {
                    { "en", "Speed camera"                               },
                    { "fr", "Radar fixe"                                 },
                    { "hu", "Telepített sebességmérő kamera" },
                    { "ru", "Радар-Стрелка"                              }
                }
            },
            { (int)PoiType.camera_fixed_video, new Dictionary<string, string>
                {
                    { "en", "Video camera"                          },
                    { "fr", "Caméra vidéo"                          },
                    { "hu", "Videókamera"      },
                    { "ru", "Стрелка-Видеоблок"                     }
                }
            },
            { (int)PoiType.camera_fixed_distance, new Dictionary<string, string>
                {
                    { "en", "Distance camera"      },
                    { "fr", "Radar de distance"    },
                    { "hu", "Távolsági kamera" },
                    { "ru", "Камера дистанции"     }
                }
            },
            { (int)PoiType.NoStop, new Dictionary<string, string>
                {
                    { "en", "Obligatory stop"      },
                    { "fr", "Radar de stop"        },
                    { "hu", "Kötelező megállás" },
                    { "ru", "Обязательный Стоп"     }
                }
            },
            { (int)PoiType.camera_border_control, new Dictionary<string, string>
                {
                    { "en", "No overtaking"                                      },
                    { "fr", "Pas de dépassement"                                 },
                    { "hu", "Előzni tilos"                                       },
                    { "ru", "Контроль обгона"                                    }
                }
            },
            { (int)PoiType.bus_lane_camera, new Dictionary<string, string>
                {
                    { "en", "Bus lane control"                                   },
                    { "fr", "Contrôle de voie de bus"                            },
                    { "hu", "Buszsáv ellenőrzés"                      },
                    { "ru", "Контроль выделенной полосы"                         }
                }
            },
            { (int)PoiType.traffic_limited_zone, new Dictionary<string, string>
                {
                    { "en", "Traffic limited zone"                               },
                    { "fr", "Zone de trafic limitée"                             },
                    { "hu", "Forgalomkorlátozott övezet"             },
                    { "ru", "Зона ограниченного трафика"                         }
                }
            },
            { (int)PoiType.StopAndParkingCamera, new Dictionary<string, string>
                {
                    { "en", "Stop and parking camera"                            },
                    { "fr", "Radar d'arrêt et de parking"                        },
                    { "hu", "Megállást és várakozást figyelő kamera" },
                    { "ru", "Камера остановки и парковки"                        }
                }
            },
            { (int)PoiType.CrosswalkCamera, new Dictionary<string, string>
                {
                    { "en", "Crosswalk camera"                                   },
                    { "fr", "Caméra de passage pour piétons"                     },
                    { "hu", "Kereszteződést figyelő kamera"           },
                    { "ru", "Камера перехода"                                    }
                }
            },
            { (int)PoiType.CarpoolingRadar, new Dictionary<string, string>
                {
                    { "en", "Carpooling radar"                                   },
                    { "fr", "Radar de covoiturage"                               },
                    { "hu", "Telekocsi radar"         },
                    { "ru", "Контроль совместного использования"                 }
                }
            },
            { (int)PoiType.RailwayCrossing, new Dictionary<string, string>
                {
                    { "en", "Railway crossing"                                   },
                    { "fr", "Radar de passage à niveau"                          },
                    { "hu", "Vasúti átjáró"                           },
                    { "ru", "Железнодорожный переезд"                            }
                }
            },
            { (int)PoiType.camera_police_control, new Dictionary<string, string>
                {
                    { "en", "Police station"                                     },
                    { "fr", "Poste de police"                                    },
                    { "hu", "Rendőrőrs"                               },
                    { "ru", "Пост ДПС"                                           }
                }
            },
            { (int)PoiType.TrafficControlCamera, new Dictionary<string, string>
                {
                    { "en", "Traffic camera"                                     },
                    { "fr", "Caméra de circulation"                              },
                    { "hu", "Forgalomfigyelő kamera"                               },
                    { "ru", "Камера видеоконтроля"                               }
                }
            },
            { (int)PoiType.WeightInMotion, new Dictionary<string, string>
                {
                    { "en", "Weigh in motion"                                    },
                    { "fr", "Système de pesée poids-lourds"                      },
                    { "hu", "Dinamikus járműmérleg"               },
                    { "ru", "Грузовой контроль"                                  }
                }
            },
            { (int)PoiType.FakeCam, new Dictionary<string, string>
                {
                    { "en", "Fake speed camera"                                  },
                    { "fr", "Faux radar"                                         },
                    { "hu", "Ál sebességmérő kamera"             },
                    { "ru", "Муляж камеры"                                       }
                }
            },
            { (int)PoiType.mobile_camera, new Dictionary<string, string>
                {
                    { "en", "Mobile speed camera"                                },
                    { "fr", "Radar mobile"                                       },
                    { "hu", "Mobil sebességmérő kamera"          },
                    { "ru", "Мобильная засада"                                   }
                }
            },
            { (int)PoiType.mobile_camera_bridge, new Dictionary<string, string>
                {
                    { "en", "Bridge mobile camera"                               },
                    { "fr", "Radar mobile sur pont"                              },
                    { "hu", "Hídon, mobil sebességmérés"                   },
                    { "ru", "Мобильная засада на мосту"                          }
                }
            },
            { (int)PoiType.mobile_camera_hidden, new Dictionary<string, string>
                {
                    { "en", "Hidden mobile camera"                               },
                    { "fr", "Radar mobile caché"                                 },
                    { "hu", "Rejtett mobil sebességmérés"                 },
                    { "ru", "Скрытый радар"                                  }
                }
            },
            { (int)PoiType.Police, new Dictionary<string, string>
                {
                    { "en", "Police"      },
                    { "fr", "Police"      },
                    { "hu", "Rendőrség"      },
                    { "ru", "Полиция"      }
                }
            },
            { (int)PoiType.MobileSectionCamera, new Dictionary<string, string>
                {
                    { "en", "Mobile section camera"                              },
                    { "fr", "Radar de tronçon mobile"                            },
                    { "hu", "Mobil zóna sebességmérés"                      },
                    { "ru", "Мобильная засада с контролем средней"               }
                }
            },
            { (int)PoiType.Crosswalk, new Dictionary<string, string>
                {
                    { "en", "Crosswalk"           },
                    { "fr", "Passage piéton"      },
                    { "hu", "Gyalogátkelő"      },
                    { "ru", "Пешеходный переход"  }
                }
            },
            { (int)PoiType.maxspeed_warning, new Dictionary<string, string>
                {
                    { "en", "Speed limit sign"    },
                    { "fr", "Limitation de vitesse" },
                    { "hu", "Sebességkorlát tábla" },
                    { "ru", "Ограничение скорости" }
                }
            },
            { (int)PoiType.Hump, new Dictionary<string, string>
                {
                    { "en", "Speed bump"          },
                    { "fr", "Dos d'âne"           },
                    { "hu", "Fekvőrendőr"         },
                    { "ru", "Лежачий полицейский" }
                }
            },
            { (int)PoiType.Uneven, new Dictionary<string, string>
                {
                    { "en", "Uneven road"         },
                    { "fr", "Conditions dangereuses" },
                    { "hu", "Egyenetlen út" },
                    { "ru", "Плохая дорога" }
                }
            },
            { (int)PoiType.DangerousTurn, new Dictionary<string, string>
                {
                    { "en", "Dangerous turn"      },
                    { "fr", "Virage dangereux"    },
                    { "hu", "Veszélyes útkanyarulat" },
                    { "ru", "Опасный поворот"     }
                }
            },
            { (int)PoiType.Crossroads, new Dictionary<string, string>
                {
                    { "en", "Dangerous crossroads" },
                    { "fr", "Carrefour dangereux"  },
                    { "hu", "Veszélyes útkereszteződés"  },
                    { "ru", "Опасный перекресток"  }
                }
            },
            { (int)PoiType.RoadAccident, new Dictionary<string, string>
                {
                    { "en", "Black spot"          },
                    { "fr", "Zone accidentogène"  },
                    { "hu", "Baleseti zóna" },
                    { "ru", "Аварийная зона"      }
                }
            },
            { (int)PoiType.SpeedLimit20Zone, new Dictionary<string, string>
                {
                    { "en", "Speed limit 20 zone" },
                    { "fr", "Zone 20"             },
                    { "hu", "Sebességkorlát 20 zóna"},
                    { "ru", "Зона ограничения 20" }
                }
            },
            { (int)PoiType.SpeedLimit30Zone, new Dictionary<string, string>
                {
                    { "en", "Speed limit 30 zone" },
                    { "fr", "Zone 30"             },
                    { "hu", "Sebességkorlát 30 zóna" },
                    { "ru", "Зона ограничения 30" }
                }
            },
            { (int)PoiType.ResidentialArea, new Dictionary<string, string>
                {
                    { "en", "Residental area" },
                    { "fr", "Zone résidentielle" },
                    { "hu", "Lakóövezet" },
                    { "ru", "Жилая зона" }
                }
            },
            { (int)PoiType.SchoolZone, new Dictionary<string, string>
                {
                    { "en", "School speed zone" },
                    { "fr", "Zone scolaire" },
                    { "hu", "Iskola sebbességkorlát zóna" },
                    { "ru", "Школьная зона" }
                }
            },
            { (int)PoiType.danger_warning, new Dictionary<string, string>
                {
                    { "en", "Road danger"                                        },
                    { "fr", "Autre danger"                                       },
                    { "hu", "Veszély az úton"        },
                    { "ru", "Дорожная опасность"                                 }
                }
            },
            { (int)PoiType.TollRoad, new Dictionary<string, string>
                {
                    { "en", "Toll road"                                          },
                    { "fr", "Péage"                                              },
                    { "hu", "Fizetős út"                              },
                    { "ru", "Платная дорога"                                     }
                }
            },
            { (int)PoiType.CityLimit, new Dictionary<string, string>
                {
                    { "en", "Agglomeration entry"                                },
                    { "fr", "Entrée d'agglomération"                             },
                    { "hu", "Belépés az agglomerációba"              },
                    { "ru", "Населенный пункт"                                   }
                }
            },
            { (int)PoiType.proximity_alert, new Dictionary<string, string>
                {
                    { "en", "Proximity alert"                                    },
                    { "fr", "Alerte de proximité"                                },
                    { "hu", "Közelségi risztás"              },
                    { "ru", "Предупреждение о приближении"                       }
                }
            },
            { (int)PoiType.accident, new Dictionary<string, string>
                {
                    { "en", "Accident"                                           },
                    { "fr", "Accident"                                           },
                    { "hu", "Baleset"                                 },
                    { "ru", "Авария"                                             }
                }
            },
            { (int)PoiType.object_on_road, new Dictionary<string, string>
                {
                    { "en", "Object on road"                                     },
                    { "fr", "Obstacle"                                           },
                    { "hu", "Tárgy az úton"                           },
                    { "ru", "Объект на дороге"                                   }
                }
            },
            { (int)PoiType.roadworks, new Dictionary<string, string>
                {
                    { "en", "Roadworks"                                          },
                    { "fr", "Travaux"                                            },
                    { "hu", "Útépítés"                                },
                    { "ru", "Дорожные работы"                                    }
                }
            }
        };
    }

}
